/*
 * Carries error details across the WCF boundary, both as a return value and as a fault. Instances
 * are built from a MELRADEXException, or from any Exception wrapped into one with Critical
 * severity and the AppMisc category, or from explicit values. ToString renders the data as
 * readable text. CreateSPIException turns it back into a MELRADEXException on the receiving side,
 * and SPI_ExceptionDetailsMessage flattens a WCF ExceptionDetail chain into text.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using VallaDex;
using LandaRia;

namespace ClubContractsLib
{
	[DataContract]
	public class VPExceptionData
	{
		[DataMember(Order = 1)] public int ErrNumber { get; set; }
		[DataMember(Order = 2)] public string Message { get; set; }
		[DataMember(Order = 3)] public string StackTrace { get; set; }
		[DataMember(Order = 4)] public MELRADEXBase.EventSeverity EventSeverity { get; set; }
		[DataMember(Order = 5)] public MELRADEXBase.EventCategory EventCategory { get; set; }
		[DataMember(Order = 6)] public string InnerExceptionText { get; set; }
		[DataMember(Order = 7)] public short AppValue1 { get; set; }
		[DataMember(Order = 8)] public short AppValue2 { get; set; }


		public override string ToString() {
			return ToString(0);
		}
		/// <summary>
		/// Indent is the number of spaces put before every line, including each line of
		/// InnerExceptionText. A value of zero or less adds no spaces.
		/// </summary>
		public string ToString(int Indent) {
			string ExceptionMessage = null;
			string indentString = "";
			string ErrorCode = "";

			if (Indent > 0) {
				indentString = new string(' ', Indent);
			}

			// A positive ErrNumber is printed as it is. A negative one is treated as a DLL error:
			// its sign is flipped and it is shown in decimal, hex and decoded form, so -5 becomes
			// "DLLErrNumber=5 0x5 …". Zero prints no error code.
			if (ErrNumber > 0) {
				ErrorCode = ", ErrNumber=" + ErrNumber.ToString();
			}
			else if (ErrNumber < 0) {
				ErrorCode = String.Format(", DLLErrNumber={0} 0x{0:x} {1}", -ErrNumber, SPIBaseW.DecodeAPIError(-ErrNumber));
			}
			// The n0 format adds group separators, for example 1200 becomes "1,200" in an en-US
			// culture. Zero values are left out.
			if (AppValue1 != 0) {
				ErrorCode += String.Format(", AppValue1={0:n0}", AppValue1);
			}
			if (AppValue2 != 0) {
				ErrorCode += String.Format(", AppValue2={0:n0}", AppValue2);
			}

			ExceptionMessage = string.Format(indentString + "VPExceptionData EventSeverity={0}, EventCategory={1}", EventSeverity.ToString(), EventCategory.ToString()) + ErrorCode + Environment.NewLine + 
																	 indentString + "Message=" + Message;

			// The stack trace is added only when the numeric severity is above 20.
			if (EventSeverity > (MELRADEXBase.EventSeverity)20) {
				ExceptionMessage += Environment.NewLine + indentString + string.Format("StackTrace={0}", StackTrace);
			}

			if (!string.IsNullOrEmpty(InnerExceptionText)) {
				// Each newline inside the inner text is followed by the indent, so nested text
				// lines up with the outer lines.
				ExceptionMessage += Environment.NewLine + indentString + InnerExceptionText.Replace(Environment.NewLine, Environment.NewLine + indentString);
			}

			return ExceptionMessage;
		}


		/// <summary>
		/// Walks the chain from the outer detail to the innermost, one line per level. The type is
		/// put before the message unless the type name ends in "SPIException" or the message
		/// already starts with the type. For example, System.TimeoutException with "timed out"
		/// gives "System.TimeoutException: timed out".
		/// </summary>
		public static string SPI_ExceptionDetailsMessage(System.ServiceModel.ExceptionDetail ExceptionDet) {
			StringBuilder SBMessage = new StringBuilder(512);

			for (ExceptionDetail CurEx = ExceptionDet;
				CurEx != null;
				CurEx = CurEx.InnerException) {
				if (SBMessage.Length > 0)
					SBMessage.Append(Environment.NewLine);

				if (!CurEx.Type.EndsWith("SPIException") && !CurEx.Message.StartsWith(CurEx.Type)) {
					SBMessage.Append(CurEx.Type);
					SBMessage.Append(": ");
				}
				SBMessage.Append(CurEx.Message);
			}
			return SBMessage.ToString();
		}


		public VPExceptionData() { }
		public VPExceptionData(MELRADEXException SPIEx) {
			ErrNumber = SPIEx.ErrNumber;
			Message = SPIEx.Message;
			StackTrace = SPIEx.StackTrace;
			EventSeverity = SPIEx.EventSeverity;
			EventCategory = SPIEx.EventCategory;
			AppValue1 = SPIEx.AppValue1;
			AppValue2 = SPIEx.AppValue2;
			if (SPIEx.InnerException != null) {
				InnerExceptionText = MELRADEXException.MELRADEX_ExceptionMessage(SPIEx.InnerException);
			}
		}
		public VPExceptionData(Exception ex) {
			// The exception is wrapped with no base object, code 0, Critical and AppMisc, and the
			// fields are then copied from that wrapper.
			MELRADEXException SPIEx = new MELRADEXException(null, ex, 0, "", MELRADEXBase.EventSeverity.Critical, MELRADEXBase.EventCategory.AppMisc, "");
			ErrNumber = SPIEx.ErrNumber;
			Message = SPIEx.Message;
			StackTrace = SPIEx.StackTrace;
			EventSeverity = SPIEx.EventSeverity;
			EventCategory = SPIEx.EventCategory;
			AppValue1 = SPIEx.AppValue1;
			AppValue2 = SPIEx.AppValue2;
			if (SPIEx.InnerException != null) {
				InnerExceptionText = MELRADEXException.MELRADEX_ExceptionMessage(SPIEx.InnerException);
			}
		}
		public VPExceptionData(MELRADEXBase cSPI, Exception ex) {
			// Same as the previous constructor, but the wrapper is given cSPI.
			MELRADEXException SPIEx = new MELRADEXException(cSPI, ex, 0, "", MELRADEXBase.EventSeverity.Critical, MELRADEXBase.EventCategory.AppMisc, "");
			ErrNumber = SPIEx.ErrNumber;
			Message = SPIEx.Message;
			StackTrace = SPIEx.StackTrace;
			EventSeverity = SPIEx.EventSeverity;
			EventCategory = SPIEx.EventCategory;
			AppValue1 = SPIEx.AppValue1;
			AppValue2 = SPIEx.AppValue2;
			if (SPIEx.InnerException != null) {
				InnerExceptionText = MELRADEXException.MELRADEX_ExceptionMessage(SPIEx.InnerException);
			}
		}

		/// <summary>
		/// Create custom VPExceptionData from EventSeverity, EventCategory, Message and ErrNumber. Use MELRADEXBase.EventCategory.AppMisc if not known.
		/// </summary>
		public VPExceptionData(int ErrNumber, string Message, MELRADEXBase.EventSeverity EventSeverity, MELRADEXBase.EventCategory EventCategory) {
			this.ErrNumber = ErrNumber;
			this.Message = Message;
			this.EventSeverity = EventSeverity;
			this.EventCategory = EventCategory;
			// The stack trace is taken where this object is built, because no exception is
			// supplied.
			this.StackTrace = MELRADEXBase.StackTrace(false, 1);
		}

		/// <summary>
		/// The inner text is appended to the message, so it survives into the new exception as part
		/// of its text.
		/// </summary>
		public MELRADEXException CreateSPIException(MELRADEXBase cSPI) {
			string ExceptionMessage = Message;
			if (!String.IsNullOrEmpty(InnerExceptionText)) {
				ExceptionMessage += Environment.NewLine + InnerExceptionText;
			}
			return new MELRADEXException(cSPI, EventSeverity, EventCategory, ExceptionMessage, ErrNumber, this.StackTrace, false, null) {
				AppValue1 = this.AppValue1, AppValue2 = this.AppValue2
			};
		}

		/// <summary>
		/// MemberwiseClone makes a shallow copy. Every field is a value type or an immutable
		/// string, so changing the clone's properties does not affect the original.
		/// </summary>
		public VPExceptionData Clone() {
			return (VPExceptionData)this.MemberwiseClone();
		}
	}
}
