/*
 * Defines a sessionful WCF duplex contract for club synchronisation, with ordered delivery
 * required on both the service and its callback interface. A session can only start with Login,
 * the one operation marked IsInitiating, and ends with Logoff, the one marked IsTerminating.
 * Between those two calls the client makes request/reply calls. The server pushes progress and
 * change results back through IClubSyncCallbackContract. Most operations use protobuf-net
 * serialisation through ProtoBehavior, and every operation except Logoff declares VPExceptionData
 * as its fault type.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Win32;
using System.ServiceModel.Description;
using ProtoBuf.ServiceModel;
using LorsaVik;
using LandaRia;
using VallaDex;
using VPEnumsLib;
using Models = LorsaVik.Models;

namespace ClubContractsLib
{
  /// <summary>
  /// Both callback operations are one-way, so the server does not wait for the client to reply when
  /// it sends progress or changes.
  /// </summary>
  [DeliveryRequirements(RequireOrderedDelivery = true)]
  public interface IClubSyncCallbackContract
  {
    [OperationContract(IsOneWay = true)]
    [ProtoBehavior]
    void CallbackProgress(string ProgressMessage, int TotalUpdateCount, int UpdatesAppliedCount, int SyncActivity);

    //This represents callback of IClubSyncContract.UploadEntityChanges()
    [OperationContract(IsOneWay = true, IsTerminating = false, IsInitiating = false)]
    [ProtoBehavior]
    void DownloadEntityChanges(int SyncActivity, ICMUpdates ICMUpdates, long ServerCheckoint, VPExceptionData ExceptionData);
  }

  [ServiceContract(CallbackContract = typeof(IClubSyncCallbackContract), SessionMode = SessionMode.Required, Namespace = "http://BravaDor.com/ClubSync")]
  [DeliveryRequirements(RequireOrderedDelivery = true)]
  public interface IClubSyncContract
  {
    /// <summary>
    /// ServiceVersion and UserId are passed by ref, so values set by the server come back to the
    /// client. An error can arrive either as the returned VPExceptionData or as a fault.
    /// </summary>
    [OperationContractAttribute(IsInitiating = true, IsOneWay = false, IsTerminating = false)]
    [ProtoBehavior]
    [FaultContract(typeof(VPExceptionData))]
    VPExceptionData Login(string LoginName, string Password, string CultureName, int ClubId, string Computer, int LoginOptions, ref ServiceVersion ServiceVersion, ref int UserId);

    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    int CurrentUserId();

    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    int CloseComps(DateTime UTCCloseDateTime);

    /// <summary>
    /// Logoff is one-way and ends the session. Because no reply is sent, it declares no fault
    /// contract, and any later call on the same session needs a new Login.
    /// </summary>
    [OperationContractAttribute(IsInitiating = false, IsOneWay = true, IsTerminating = true)]
    void Logoff();

    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    [ProtoBehavior]
    Dictionary<int, string> GetClubList();

    /// <summary>
    /// Offset, TotalFileSize and FileDate are passed by ref, so values set by the server come back
    /// alongside the returned byte block.
    /// </summary>
    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    [ProtoBehavior]
    byte[] GetImage(int ImageId, Guid FileId, ref long Offset, ref long TotalFileSize, ref DateTime FileDate);

    /// <summary>
    /// The bytes arrive with an Offset and a LastBlock flag, so one file can be sent over several
    /// calls.
    /// </summary>
    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    [ProtoBehavior]
    bool UploadImage(int Offset, byte []FileBytes, bool LastBlock, Models.Image ClientImage, Models.ImageFile ClientImageFile, string ClientChangeContext);

    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    [ProtoBehavior]
    int[] GetImageIds(int NumNeeded);

    /// <summary>
    /// SyncActivity also appears in both callback operations. The returned VPExceptionData reports
    /// errors that the server finds during this call.
    /// </summary>
    [OperationContractAttribute(IsInitiating = false, IsOneWay = false, IsTerminating = false)]
    [FaultContract(typeof(VPExceptionData))]
    [ProtoBehavior]
    VPExceptionData UploadEntityChanges(int SyncActivity, ICMUpdates ICMUpdates, long PriorServerCheckoint, string ClientChangeContext);
  }

}
