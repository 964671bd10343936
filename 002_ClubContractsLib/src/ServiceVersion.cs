/*
 * Holds what the server reports about itself: database identity, minimum client version, its
 * clocks, ICM version and flags. It is carried by ref through IClubSyncContract.Login, and its
 * members are serialised in the numbered DataMember order.
 */
using System;
using System.Runtime.Serialization;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using Microsoft.Win32;
using LandaRia;
using VallaDex;
using VPEnumsLib;
using LorsaVik.Models;
using Microsoft.EntityFrameworkCore;

using static LandaRia.MELRADEXBase;


namespace ClubContractsLib
{
	[DataContract]
	public class ServiceVersion
	{
		DateTime _ServerUTCTime;
		DateTime _ServerLocalTime;
		[DataMember(Order = 1)] public Guid ServerDBGuid { get; set; }
		[DataMember(Order = 2)] public int MinRequiredClientVersion { get; set; }
		/// <summary>
		/// Both time setters drop DateTimeKind and store Unspecified, so the clock reading is kept
		/// exactly as given. For example, a Utc value of 12:00 is stored as 12:00 Unspecified.
		/// </summary>
		[DataMember(Order = 3)] public DateTime ServerUTCTime { get { return _ServerUTCTime; } set { _ServerUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		[DataMember(Order = 4)] public DateTime ServerLocalTime { get { return _ServerLocalTime; } set { _ServerLocalTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		[DataMember(Order = 5)] public ServiceVersion_Flags Flags { get; set; }
		[DataMember(Order = 6)] public string CurrentICMVersion { get; set; }

		/// <summary>
		/// Only None is defined, so Flags holds no other named bit.
		/// </summary>
		[Flags]
		public enum ServiceVersion_Flags
		{
			None = 0,
		}

		public override string ToString() {
			return String.Format("ServiceVersion MinRequiredClientVersion={0}, CurrentICMVersion={1}, ServerDBGuid={2}", MinRequiredClientVersion, CurrentICMVersion, ServerDBGuid) + Environment.NewLine +
					 String.Format("ServerUTCTime={0}, ServerLocalTime={1}, Flags={2}", ServerUTCTime, ServerLocalTime, Flags.ToString());
		}
		/// <summary>
		/// Only the UTC time is given a starting value (DBDateZero). ServerLocalTime stays at
		/// default(DateTime).
		/// </summary>
		public ServiceVersion() {
			ServerUTCTime = MELRADEXBase.DBDateZero;
		}
	}
}
