/*
 * Builds the addresses and size limits for the club sync service from static members. Each Uri
 * method points at localhost in debug mode, or at the host that VPEnums.HostingURL gives for the
 * region otherwise. ServiceName forms the path of every address, so changing it moves all
 * endpoints at once.
 */
using System;
using VallaDex;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.ServiceModel.Channels;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using System.ServiceProcess;
using ClubContractsLib.Properties;
using LandaRia;
using VPEnumsLib;
using LorsaVik;
using Microsoft.EntityFrameworkCore;

namespace ClubContractsLib
{
	public class SyncHelper
  {
    //Ports
    public static string ServiceName { get; set; } = "SPIClubServices";
    public static int MaxBufferSize {
      get {
        // MaxBufferSize is half of MaxMessageSize less 4 KB: 4,124,672 >> 1 = 2,062,336, minus
        // 4,096 gives 2,058,240 bytes.
        return (MaxMessageSize >> 1) - 4 * 1024; 
      }
    }
    public static int MaxMessageSize {
      get {
        // 4028 × 1024 = 4,124,672 bytes.
        return 4028 * 1024;
      }
    }

    public static Uri TCPUri(bool DebugMode, VPEnums.HostingRegions HostingRegion) {
      if (DebugMode) {
        return new Uri(string.Format("net.tcp://localhost:8006/{0}/", ServiceName));
      }
      else {
        // TCP uses port 8006 in both modes, and only the host changes.
        return new Uri(string.Format("net.tcp://{0}:8006/{1}/", VPEnums.HostingURL(HostingRegion), ServiceName));
      }
    }
    public static Uri HTTPUri(bool DebugMode, VPEnums.HostingRegions HostingRegion) {
      if (DebugMode) {
        return new Uri(string.Format("http://localhost:8007/{0}/", ServiceName));
      }
      else {
        // HTTP uses port 8007, with plain http in debug and https otherwise.
        return new Uri(string.Format("https://{0}:8007/{1}/", VPEnums.HostingURL(HostingRegion), ServiceName));
      }
    }
    public static Uri TCPUri4(bool DebugMode, VPEnums.HostingRegions HostingRegion) {
      if (DebugMode) {
        return new Uri(string.Format("net.tcp://localhost:8008/{0}/", ServiceName));
      }
      else {
        // Port 8008. Outside debug, a "4" is appended to the path, for example /SPIClubServices4/,
        // while debug keeps the plain service name.
        return new Uri(string.Format("net.tcp://{0}:8008/{1}4/", VPEnums.HostingURL(HostingRegion), ServiceName));
      }
    }

    public static Uri NamedPipeUri {
      get {
        // net.pipe addresses can only be reached from the same machine, so the local machine name
        // is used.
        return new Uri(String.Format("net.pipe://{0}/{1}/", Environment.MachineName, SyncHelper.ServiceName));
      }
    }

    /// <summary>
    /// The named pipe is listed only in debug mode, and TCPUri4 is in neither list.
    /// </summary>
    public static Uri[] ServerServiceURIs(bool DebugMode, VPEnums.HostingRegions HostingRegion) {
      if (DebugMode)
        return new Uri[] { TCPUri(DebugMode, HostingRegion),  HTTPUri(DebugMode, HostingRegion),  NamedPipeUri };
      else
        return new Uri[] { TCPUri(DebugMode, HostingRegion),  HTTPUri(DebugMode, HostingRegion) };
    }

  }
}
