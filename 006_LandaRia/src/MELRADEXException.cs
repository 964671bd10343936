using System;
using System.Text;

namespace LandaRia
{
    /// <summary>
    /// The error object of the MELRADEX classes: an exception that carries an error number, a
    /// severity, a category and two small application values beside its message. The message can
    /// be replaced or extended after the exception is built, and the stack trace is the one taken
    /// where the error was first recorded.
    /// </summary>
    public class MELRADEXException : Exception
    {
        private string m_Message = "";
        private string m_StackTrace;

        public int ErrNumber { get; set; }
        public MELRADEXBase.EventSeverity EventSeverity { get; set; }
        public MELRADEXBase.EventCategory EventCategory { get; set; }
        public short AppValue1 { get; set; }
        public short AppValue2 { get; set; }

        public MELRADEXException(MELRADEXBase cMELRADEX, string Desc, bool LogIt, int Number)
            : this(cMELRADEX, LogIt, null, Number, Desc, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, "")
        {
        }

        public MELRADEXException(MELRADEXBase cMELRADEX, Exception Exception, int Number, string Desc, MELRADEXBase.EventSeverity EventSeverity = MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory EventCategory = MELRADEXBase.EventCategory.None, string Suffix = "")
            : this(cMELRADEX, true, Exception, Number, Desc, EventSeverity, EventCategory, Suffix)
        {
        }

        public MELRADEXException(string Desc, Exception Exception)
            : this(null, false, Exception, 0, Desc, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, "")
        {
        }

        public MELRADEXException(MELRADEXBase cMELRADEX, Exception Exception)
            : this(cMELRADEX, true, Exception, 0, "", MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, "")
        {
        }

        public MELRADEXException(MELRADEXBase cMELRADEX, string Desc)
            : this(cMELRADEX, true, null, 0, Desc, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, "")
        {
        }

        /// <summary>
        /// The message is Desc, then the text of Exception and its inner exceptions, then Suffix.
        /// An inner exception that is itself a MELRADEXException lends its number, severity and
        /// category where none are given.
        /// </summary>
        public MELRADEXException(MELRADEXBase cMELRADEX, bool LogIt, Exception Exception, int Number, string Desc, MELRADEXBase.EventSeverity EventSeverity, MELRADEXBase.EventCategory EventCategory, string Suffix = "")
            : base(Desc, Exception)
        {
            m_StackTrace = Exception != null && Exception.StackTrace != null ? MELRADEXBase.StackTrace(Exception, true) : MELRADEXBase.StackTrace(true, 2);
            AddNew(Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
            Log(cMELRADEX, LogIt);
        }

        /// <summary>
        /// Rebuilds an exception from its parts, as they come back from another process.
        /// </summary>
        public MELRADEXException(MELRADEXBase cMELRADEX, MELRADEXBase.EventSeverity EventSeverity, MELRADEXBase.EventCategory EventCategory, string Message, int ErrNumber, string StackTrace, bool LogIt, Exception InnerException)
            : base(Message, InnerException)
        {
            m_Message = Message ?? "";
            this.ErrNumber = ErrNumber;
            this.EventSeverity = EventSeverity;
            this.EventCategory = EventCategory;
            m_StackTrace = StackTrace;
            Log(cMELRADEX, LogIt);
        }

        public override string Message => m_Message;

        public override string StackTrace => m_StackTrace ?? base.StackTrace;

        public void SetMessage(string Message)
        {
            m_Message = Message ?? "";
        }

        public void AddMessage(string Message)
        {
            m_Message += Message;
        }

        public void AddMessagePrefix(string Prefix)
        {
            m_Message = Prefix + m_Message;
        }

        /// <summary>
        /// Adds the details of a further error: its texts are appended, a non-zero number replaces
        /// the number, and severity and category are taken when they are given and the severity is
        /// not lower than the one held.
        /// </summary>
        public void AddNew(Exception Exception, int Number, string Desc, MELRADEXBase.EventSeverity EventSeverity, MELRADEXBase.EventCategory EventCategory, string Suffix)
        {
            MELRADEXException Inner = Exception as MELRADEXException;
            if (Inner != null && Number == 0)
                Number = Inner.ErrNumber;
            if (Inner != null && EventSeverity == MELRADEXBase.EventSeverity.Event_None)
            {
                EventSeverity = Inner.EventSeverity;
                EventCategory = Inner.EventCategory;
            }
            if (Number != 0)
                ErrNumber = Number;
            if (EventSeverity != MELRADEXBase.EventSeverity.Event_None && EventSeverity >= this.EventSeverity)
            {
                this.EventSeverity = EventSeverity;
                if (EventCategory != MELRADEXBase.EventCategory.None)
                    this.EventCategory = EventCategory;
            }
            StringBuilder sb = new StringBuilder(m_Message);
            AppendText(sb, Desc);
            if (Exception != null)
                AppendText(sb, MELRADEX_ExceptionMessage(Exception));
            AppendText(sb, Suffix);
            m_Message = sb.ToString();
        }

        private static void AppendText(StringBuilder sb, string Text)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]) && !char.IsWhiteSpace(Text[0]))
                sb.Append(' ');
            sb.Append(Text);
        }

        private void Log(MELRADEXBase cMELRADEX, bool LogIt)
        {
            if (LogIt && cMELRADEX != null && cMELRADEX.cMELRADEXLog != null && cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(ToString(), true, true);
        }

        /// <summary>
        /// The text of an exception and of each inner exception, one per line. A type name is
        /// put before a message unless the exception is a MELRADEXException or the message
        /// already starts with it.
        /// </summary>
        public static string MELRADEX_ExceptionMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception Cur = ex; Cur != null; Cur = Cur.InnerException)
            {
                string TypeName = Cur.GetType().Name;
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                if (!(Cur is MELRADEXException) && !Cur.Message.StartsWith(TypeName))
                    sb.Append(TypeName).Append(": ");
                sb.Append(Cur.Message);
                // A MELRADEXException has folded its inner texts into its own message.
                if (Cur is MELRADEXException)
                    break;
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return string.Format("Error #{0}, Severity={1}, Category={2}: {3}", ErrNumber, EventSeverity, EventCategory, Message)
                + (string.IsNullOrEmpty(StackTrace) ? "" : Environment.NewLine + StackTrace);
        }
    }
}
