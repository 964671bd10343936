using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LandaRia;
using static LandaRia.MELRADEXBase;

namespace IxlaLia
{
    public partial class SPIAdoNet : IDisposable
    {
        public int OpenDatabase(string ConnectionString, ref bool DBOpened, bool RaiseError)
        {
            int functionReturnValue = 0;

            int enterExitLevel = 0;

            functionReturnValue = (int)MiscConstants.ERR_ADONET_OPEN_FAILED;

            try
            {
                LockAdoNet.WaitOne();
                enterExitLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.OpenDatabase", EnterExitTraceLevels.Basic);
                DBOpened = false;
                if ((ConnectionString ?? string.Empty).Length == 0)
                {
                    ConnectionString = m_DBConnString;
                    // If this procedure was called with an empty ConnectionString parameter compute it.
                    // That would happen after calling SaveConnectionInfo.
                    if ((ConnectionString ?? string.Empty).Length == 0)
                    {
                        MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach((int)MiscConstants.ERR_ADONET_OPEN_FAILED, MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_NULL_CONNECTNG_STRING), false, -1, false, EventSeverity.None, EventCategory.MELRADEXLib, null, "");
                        if (MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number != 0)
                        {
                            functionReturnValue = MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number;
                        }

                        return functionReturnValue;
                    }
                }

                if (m_SQLServer)
                {
                    bool ReTryErr;
                    var RetryCutoff = DateTime.UtcNow.AddMinutes(4d);
                    {
                        var withBlock = this;
                        ReTryErr = false;
                        do
                        {
                            try
                            {
                                ReTryErr = false;
                                if (withBlock.SQLDBConnection == null)
                                {
                                    withBlock.SQLDBConnection = new Microsoft.Data.SqlClient.SqlConnection();
                                }
                                else if (withBlock.SQLDBConnection.State == ConnectionState.Open)
                                {
                                    functionReturnValue = 0;
                                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("SQLDBConnection already open.", true, true);
                                    continue;
                                }

                                if (!ConnectionString.ToLower().Contains("connecttimeout") && !ConnectionString.ToLower().Contains("connection timeout"))
                                {
                                    if (!ConnectionString.EndsWith(";"))
                                    {
                                        ConnectionString += ";";
                                    }

                                    ConnectionString += "Connection Timeout=120;";
                                }

                                withBlock.SQLDBConnection.ConnectionString = ConnectionString;
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Connecting to SQL database. Connection String=" + DisplayableConnectionString(ConnectionString), true, true);
                                withBlock.SQLDBConnection.Open();
                                DBOpened = true;
                                {
                                    var args = this.SQLDBConnection.ServerVersion.Split('.');
                                    if (args.Length == 0 || !int.TryParse(args[0], out this.m_SqlVersionNum))
                                    {
                                        this.m_SqlVersionNum = 8;
                                    }
                                }

                                if (IsSqlServer2005)
                                {
                                    // http://msdn.microsoft.com/en-us/library/7ycd2wwf.aspx says:
                                    // "In SQL Server 2005 connection pooling is operating under a scheme that does not do enlistment when a connection is returned to the pool."
                                    // http://msdn.microsoft.com/en-us/library/eehys0b6%28v=VS.110%29.aspx says:
                                    // "Due to the connection pooling behavior of an application, the application may hang due to SQL Server running out of connections
                                    // if distributed transactions are used with ADO.NET by using TransactionScope. To avoid this behavior, call Open
                                    // inside the transaction scope or explicitly enlist into the transaction scope by using EnlistTransaction. "
                                    // http://connect.microsoft.com/SQLServer/feedback/details/515968/adonet-connection-stops-accepting-connections-after-transactionscope-is-used-in-vs-2010
                                    // says:
                                    // "the txn dispose is happening finally call DropAllConnection also on Connection chennel of SQL Server and connections are dropped at SQL Server end.
                                    // later when pool in ADO.NET are trying to retrieve connection from connection pool it doesn't take healthy connections because of IsDoomed flag enabled
                                    // (which was previously set by ADO.NET because he thinks TransactionScope is connected to those connection) at the end enlisting is tried with doomed connections.
                                    // Any live connection so create new connection wait for 15 mins until SQL Server notify ADO.NET back (this doesn't happen because SQL Server already knows that connections
                                    // are dropped due to DTC and TransactionScope timeout) and transaction throws exception after that."
                                    m_UseTransactionScope = true;
                                }

                                break;
                            }
                            catch (Microsoft.Data.SqlClient.SqlException ex)
                            {
                                var sErrMsg = "";
                                int ErrNum = 0;
                                var strMsg = DisplayDataException(ex, ref sErrMsg, ref ErrNum);
                                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(strMsg, true, true);
                                }

                                bool IgnoreErr = false;
                                string UserMsg = MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_ADONET_OPEN_FAILED);
                                if (ErrNum == 18456 && ex.Class == 14 || ErrNum == 4060 && ex.Class == 11)
                                {
                                    UserMsg += MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.uERR_GENERAL_LOGIN_ERROR);
                                    if (GetTickCount() < (5d * 60d * 1000d))
                                    { // We're still fairly early in the login process and users may be trying to login to the database. Something may be messed up taking too long to shutdown and restart for the first successful login.
                                        IgnoreErr = true;
                                    }
                                }
                                // Sometimes the database is down temporarily because it is being patched, or failover is happening, or it restarted, or whatever.
                                // We definitely want to retry (after a short wait) if the error class is DANGER
                                // If we're early in the program because users may be trying to login to the database, something may be messed up taking too long to shutdown your database and restart. So, we'll
                                // use an extra long timeout and wait for the first successful login (a successful database connection is made by this function, OpenDatabase).
                                // Sometimes we've had to wait 55 seconds in ininitialize, so we will not abort before 5 minutes (cumulative, not just this database, but the sum of all databases on the server, etc.)
                                // Even if an hour goes by, it is not so high a price to pay in a situation likely to be dispensed with permanently within a minute or two anyway.
                                if ((ex.Class >= 20 && GetTickCount() < (5d * 60d * 1000d)) | IgnoreErr && DateTime.UtcNow < RetryCutoff)
                                {
                                    MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(1000, 3000);
                                    ReTryErr = true;
                                }

                                if (!ReTryErr)
                                {
                                    if (ex.Class >= 20)
                                    {
                                        strMsg = string.Format(MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_DB_DOWN), DatabasePath) + Environment.NewLine + strMsg;
                                        using (var melradexBase = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                                            melradexBase.SPI_LogEvent(strMsg, EventLogEntryType.Error);
                                        if (SevereDBErrorCallback is not null)
                                            SevereDBErrorCallback(strMsg);
                                    }

                                    throw;
                                }
                            }
                        }
                        while (ReTryErr);
                    }
                }
                else
                {
                    // Database locking behavior is different in Access 2010.
                    // If the database file is open in design mode, by anyone, we'll get this error.
                    // RetryCutoff limits inordinate amount of time for recycling when we get these errors.
                    DateTime RetryCutoff = DateTime.UtcNow.AddSeconds(60d);
                    bool ReTryErr = false;
                    // Changes 07/25/2013. Setting this to true causes problems when using transactions in a thread.
                    // NOTE WELL: Setting this to True caused an undiagnosed stack overflow in MELRADEXService!
                    // Leaving it off seemed to fix it, with no obvious side-effect or problem.
                    // Proper diagnosis will take a much longer time than simply leaving it off.
                    // The stack trace showed the problem was thrown in the AllowSQLPrepares routine!
                    AllowSQLPrepares = false;
                    do
                    {
                        try
                        {
                            ReTryErr = false;
                            if (OleDBConnection == null)
                            {
                                OleDBConnection = new OleDbConnection();
                            }
                            else if (OleDBConnection.State == ConnectionState.Open)
                            {
                                functionReturnValue = 0;
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("OleDBConnection already open.", true, true);
                                continue;
                            }

                            OleDBConnection.ConnectionString = ConnectionString;
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Connecting to Jet database. Connection String=" + DisplayableConnectionString(ConnectionString), true, true);
                            OleDBConnection.Open();
                            DBOpened = true;
                            this.m_SqlVersionNum = 0;
                            break;
                        }
                        catch (OleDbException ex)
                        {
                            var sErrMsg = "";
                            int ErrNum = 0;
                            var strMsg = DisplayDataException(ex, ref sErrMsg, ref ErrNum);
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(strMsg, true, true);
                            }

                            if (strMsg.Contains("Unspecified error") && DateTime.UtcNow < RetryCutoff)
                            {
                                // by anyone - so we'll get this error. We don't need to log this error though, since it happens all the time when they open a database in design mode and then close it again.
                                OleDBConnection.Dispose();
                                OleDBConnection = null;
                                MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(1000, 3000);
                                ReTryErr = true;
                                continue;
                            }
                            // ERROR CODE: -2147467259 (80004005)
                            // "ERR Open Database - Not a valid password."
                            // REASON: Source= "Microsoft JET Database Engine" LineNumber = 0
                            // SOURCE: Microsoft Jet Database Engine
                            // ENGINE ERROR MESSAGE: "Microsoft Jet - Database Engine 3031"
                            // HELP: C:\WINDOWS\\HELP\JET_RUN.CHM#3002557
                            // 
                            // 3045 (80040E25) Could not use '<filename.mdb>'; file already in use.
                            // 3049 (80040E19) '<filename.mdb>' is not a valid lock file.
                            // 3073 (??????) Password is not valid. Please try a different password.
                            switch (sErrMsg ?? "")
                            {
                                case "3043":
                                case "3045":
                                case "3049":
                                case "3073":
                                case "3239":
                                case "3734":
                                    {
                                        // by anyone - so we'll get this error. We don't need to log this error though, since it happens all the time when they open a database in design mode and then close it again.
                                        if (DateTime.UtcNow < RetryCutoff)
                                        {
                                            OleDBConnection.Dispose();
                                            OleDBConnection = null;
                                            MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(1000, 3000);
                                            ReTryErr = true;
                                        }
                                        else
                                        {
                                            strMsg = string.Format(MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_DB_DOWN), DatabasePath) + Environment.NewLine + strMsg;
                                            using (var melradexBase = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                                                melradexBase.SPI_LogEvent(strMsg, EventLogEntryType.Error);
                                            if (SevereDBErrorCallback is not null)
                                                SevereDBErrorCallback(strMsg);
                                            throw;
                                        }

                                        break;
                                    }
                                default:
                                    {
                                        throw;
                                    }
                            }
                        }
                    }
                    while (ReTryErr);
                }

                functionReturnValue = 0;
                DBOpenCount = checked(DBOpenCount + 1);
                m_ConnectionThreadId = Thread.CurrentThread.ManagedThreadId;
                m_ConnectionThreadName = Thread.CurrentThread.Name;
                return functionReturnValue;
            }
            catch (System.Transactions.TransactionManagerCommunicationException ex)
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach((int)MiscConstants.ERR_ADONET_OPEN_FAILED, @"Probably a DB Open/Close within a transaction. ", false, (int)-1, false, EventSeverity.Severe, EventCategory.MELRADEXLib, ex, "");
                DBOpenFails = checked(DBOpenFails + 1);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null;
                }

                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null;
                }

                if (MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number != 0)
                {
                    functionReturnValue = MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number;
                }

                if (RaiseError)
                {
                    throw;
                }
                else
                {
                    return functionReturnValue;
                }
            }
            catch (MELRADEXException ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                DBOpenFails = checked(DBOpenFails + 1);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null;
                }

                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null;
                }

                if (ex.ErrNumber != 0)
                {
                    functionReturnValue = ex.ErrNumber;
                }

                using (var melradexBase = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                    melradexBase.SPI_LogEvent(ex.Message, EventLogEntryType.Warning);
                if (RaiseError)
                {
                    throw;
                }
                else
                {
                    return functionReturnValue;
                }
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                var sErrMsg = "";
                int ErrNum = 0;
                string strErr = DisplayDataException(ex, ref sErrMsg, ref ErrNum);
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach((int)MiscConstants.ERR_ADONET_OPEN_FAILED, strErr, false, (int)-1, false, EventSeverity.Severe, EventCategory.MELRADEXLib, ex, "");
                DBOpenFails = checked(DBOpenFails + 1);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null;
                }

                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null;
                }

                if (MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number != 0)
                {
                    functionReturnValue = MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number;
                }

                using (var melradexBase = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                    melradexBase.SPI_LogEvent(MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_ADONET_OPEN_FAILED) + strErr, EventLogEntryType.Warning);
                if (RaiseError)
                {
                    throw;
                }
                else
                {
                    return functionReturnValue;
                }
            }
            catch (OleDbException ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                string sErrMsg = "";
                int ErrNum = 0;
                string strErr = DisplayDataException(ex, ref sErrMsg, ref ErrNum);
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach((int)MiscConstants.ERR_ADONET_OPEN_FAILED, strErr, false, -1, false, EventSeverity.Severe, EventCategory.MELRADEXLib, ex, "");
                DBOpenFails = checked(DBOpenFails + 1);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null;
                }

                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null;
                }

                if (MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number != 0)
                {
                    functionReturnValue = MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number;
                }

                using (var melradexBase = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                    melradexBase.SPI_LogEvent(MELRADEXBaseSource.MELRADEX_Msg((int)SPIDBMsgs.ERR_ADONET_OPEN_FAILED) + strErr, EventLogEntryType.Warning);
                if (RaiseError)
                {
                    throw;
                }
                else
                {
                    return functionReturnValue;
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach((int)MiscConstants.ERR_ADONET_OPEN_FAILED, "", false, (int)-1, false, EventSeverity.None, EventCategory.MELRADEXLib, ex, "");
                DBOpenFails = checked(DBOpenFails + 1);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null;
                }

                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null;
                }

                if (MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number != 0)
                {
                    functionReturnValue = MELRADEXBaseSource.cMELRADEX.MELRADEXErr_Number;
                }

                if (RaiseError)
                {
                    throw;
                }
                else
                {
                    return functionReturnValue;
                }
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterExitLevel);
                LockAdoNet.ReleaseMutex();
            }
        }

        /// <summary>
        /// Resolves marked placeholders in SQL commands for the current provider and substitutes the numbered parameters.
        /// <para>Single quotes (') in parameters are doubled unless ForStoredProcedure is True; in that case quoted
        ///       placeholders ('&lt;n&gt;' and #&lt;n&gt;#) are replaced including their delimiters.</para>
        /// </summary>
        public string FormatSQLCommands(string SQL, string[] Params = null, bool ForStoredProcedure = false, object[] ObjParams = null)
        {
            int i = 0;
            string Resolved = null;
            int Param = 0;
            string strParam = null;
            Resolved = SQL;
            if (m_SQLServer)
            {
                Resolved = Resolved.Replace("<LEFTJOIN>", "*");
                Resolved = Resolved.Replace("<DATEQUOTE>", "'");
                Resolved = Resolved.Replace("<&>", "+");
                Resolved = Resolved.Replace("<DELETE *>", "DELETE");
                Resolved = Resolved.Replace("<.*>", "");
                Resolved = Resolved.Replace("<True>", "1");
                if (ForStoredProcedure)
                {
                    Resolved = Resolved.Replace("<N>", "");
                }
                else
                {
                    Resolved = Resolved.Replace("<N>", "N");
                }
            }
            else
            {
                Resolved = Resolved.Replace("<DATEQUOTE>", "#");
                Resolved = Resolved.Replace("<&>", "&");
                Resolved = Resolved.Replace("<DELETE *>", "DELETE *");
                Resolved = Resolved.Replace("<.*>", ".*");
                Resolved = Resolved.Replace("<True>", "True");
                Resolved = Resolved.Replace("<N>", "");
            }

            if (Params is not null)
            {
                {
                    var m = Params.GetUpperBound(0);

                    i = 0;
                    for (; i <= m; i++)
                    {
                        strParam = Params[i];
                        Param = checked(Param + 1);
                        if (ForStoredProcedure)
                        {
                            Resolved = Resolved.Replace("'<" + Param.ToString() + ">'", strParam);
                            Resolved = Resolved.Replace("#<" + Param.ToString() + ">#", strParam);
                        }
                        else
                        {
                            strParam = strParam.Replace("'", "''");
                        }

                        Resolved = Resolved.Replace("<" + Param.ToString() + ">", strParam);
                    }
                }
            }
            else if (ObjParams is not null)
            {
                {
                    var m = ObjParams.GetUpperBound(0);

                    i = 0;
                    for (; i <= m; i++)
                    {
                        strParam = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(ObjParams[i]);
                        Param = checked(Param + 1);
                        if (ForStoredProcedure)
                        {
                            Resolved = Resolved.Replace("'<" + Param.ToString() + ">'", strParam);
                            Resolved = Resolved.Replace("#<" + Param.ToString() + ">#", strParam);
                        }
                        else
                        {
                            strParam = strParam.Replace("'", "''");
                        }

                        Resolved = Resolved.Replace("<" + Param.ToString() + ">", strParam);
                    }
                }
            }

            return Resolved;
        }

        public string SqlLike(string InputStr)
        {
            // Returns InputStr with wildcard characters (<*> and <?>) resolved to provider specific wildcard delimiters.
            InputStr = InputStr.Replace("*", "%");
            return InputStr.Replace("?", "_");
        }

        public string SqlRemoveLikeCharacters(string InputStr)
        {
            // Returns InputStr with percent (%) or underscore (_) characters escaped into literal matches, for use in Like Comparisons
            // http://msdn.microsoft.com/en-us/library/ms179859.aspx
            // ' square bracket ([) are always treated as delimiters identifying a range of characters or a set of characters, except when used together with LIKE.
            // ' When using Like, if eithe star (*) or question mark (?) or opening square bracket are placed in within a square bracket itself, it will be treated as escaped,
            // ' for example, [*] is escaping star properly.

            int index = 0;
            var result = new StringBuilder(256);
            int InsLen = (InputStr ?? string.Empty).Length;
            {
                var m = InsLen;
                for (index = 1; index <= m; index++)
                {
                    string ThisChar = MELRADEXBase.Mid(InputStr, index, 1);
                    switch (ThisChar)
                    {
                        case "[":
                        case "_":  // literal underscore
                        case "%":  // literal percent
                            {
                                result.Append("[" + MELRADEXBase.Mid(InputStr, index, 1) + "]");
                                break;
                            }

                        default:
                            {
                                result.Append(MELRADEXBase.Mid(InputStr, index, 1));
                                break;
                            }
                    }
                }
            }

            return result.ToString();
        }

        /// <remarks>BEWARE!! This changes the OrigDate AND Time parameters - but it doesn't pass them back to you, and doesn't tell you they're changed!</remarks>
        public string SQLDateTime(DateTime OrigDateAndTime, bool ForParam = false)
        {
            string functionReturnValue = null;
            OrigDateAndTime = MELRADEX_UseDBDateZero(OrigDateAndTime);  // BEWARE! OrigDateAndTime changes!
            functionReturnValue = string.Format("{0:yyyy}-{0:MM}-{0:dd} {0:HH}:{0:mm}:{0:ss}", OrigDateAndTime);
            if (IsJet)
            {
                functionReturnValue = "#" + functionReturnValue + "#";
            }
            else if (ForParam)
            {
                functionReturnValue = "{ts'" + functionReturnValue + "'}";
            }
            else
            {
                functionReturnValue = "Convert(DateTime,'" + functionReturnValue + "',120)";
            }

            return functionReturnValue;
        }

        private DateTime MELRADEX_UseDBDateZero(DateTime DateVal)
        {
            DateTime MELRADEX_UseDBDateZero;
            if (DateVal < new DateTime(1899, 12, 30))
            {
                MELRADEX_UseDBDateZero = MELRADEXBase.DBDateZero.AddTicks(DateVal.Subtract(MELRADEXBase.DateZero).Ticks);
            }
            else if (DateVal < MELRADEXBase.DBDateZero)
            {
                MELRADEX_UseDBDateZero = MELRADEXBase.DBDateZero.AddTicks(DateVal.Subtract(new DateTime(1899, 12, 30)).Ticks);
            }
            else
            {
                MELRADEX_UseDBDateZero = DateVal;
            }

            return MELRADEX_UseDBDateZero;
        }

        private DateTime MELRADEX_UseDBDateZero(object DateObj)
        {
            DateTime useDate;
            if (Convert.IsDBNull(DateObj))
            {
                useDate = MELRADEXBase.DBDateZero;
            }
            else
            {
                useDate = MELRADEX_UseDBDateZero(Convert.ToDateTime(DateObj));
            }

            return useDate;
        }

        public void StmtCacheAdd(string SQL)
        {
            int enterExitLevel = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                enterExitLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.StmtCacheAdd", EnterExitTraceLevels.Basic);
                this.m_StmtCache.Append(SQL);
                if (MELRADEXBase.Right(SQL, 1) != ";")
                {
                    this.m_StmtCache.Append(";");
                }

                if (this.m_StmtCache.Length > 16000 || !this.m_SQLServer)
                    this.StmtCacheFlush();
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterExitLevel);
                this.LockAdoNet.ReleaseMutex();
            }
        }

        public void StmtCacheFlush()
        {
            int enterExitLevel = 0;
            string CachedStmts = null;
            try
            {
                this.LockAdoNet.WaitOne();
                enterExitLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.StmtCacheFlush", EnterExitTraceLevels.Basic);
                if (this.m_StmtCache.Length > 0)
                {
                    CachedStmts = this.m_StmtCache.ToString();
                    this.m_StmtCache.Remove(0, this.m_StmtCache.Length); // Clear the Cache. . .
                    this.ExecuteCmd(CachedStmts);
                }
            }
            catch (Exception)
            {
                this.m_StmtCache.Remove(0, this.m_StmtCache.Length); // Clear the Cache. . .
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterExitLevel);
                this.LockAdoNet.ReleaseMutex();
            }
        }

        public void SaveConnectionInfo(string JetPath = "", string SQLServerName = "", string SQLDBName = "")
        {
            const string SqlCePath = "";
            const string SQLFailoverPartner = "";
            SaveConnectionInfo(SqlCePath, SQLFailoverPartner, JetPath, SQLServerName, SQLDBName);
        }

        public void SaveConnectionInfo(string SqlCePath, string JetPath = "", string SQLServerName = "", string SQLDBName = "")
        {
            const string SQLFailoverPartner = "";
            SaveConnectionInfo(SqlCePath, SQLFailoverPartner, JetPath, SQLServerName, SQLDBName);
        }

        public void SaveConnectionInfo(string SqlCePath, string SQLFailoverPartner, string JetPath = "", string SQLServerName = "", string SQLDBName = "")
        {
            try
            {
                this.LockAdoNet.WaitOne();
                if ((JetPath ?? string.Empty).Length == 0 && (SqlCePath ?? string.Empty).Length == 0 && (SQLServerName ?? string.Empty).Length == 0 && (SQLDBName ?? string.Empty).Length == 0)
                {
                    // Look for last cached DBA Info.
                    // Normally with SPITBI we're looking to load up communication or database connection info.
                    // It may have been stored when the desktop was first run, or from calls to WaitForDBOpenGetConnectionInfo with only a PocketPath.
                    // lblClasses and other forms would have not had a Jetpath available until lblClasses called oBCom.GetOurJetPathGlobal.
                    // The values from those calls can be stored (from wherever else within the desktop) with tbaTBIStats.SaveConnectionInfo to the database.
                    // Then we are able to login without Jetpath, or SQLServer info.
                    string strFileName = this.DBInfoFolder + this.DBInfoFileName;
                    if (!File.Exists(strFileName))
                    {
                        if (this.DBInfoFileName.ToUpperInvariant() != "SPIADONET.XML")
                        {
                            strFileName = this.DBInfoFolder + "MELRADEXAdoNet.xml";
                            if (!File.Exists(strFileName))
                            {
                                strFileName = "";
                            }
                        }
                        else
                        {
                            strFileName = "";
                        }
                    }

                    if ((strFileName ?? string.Empty).Length > 0)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"SaveConnectionInfo loading DB values from {strFileName}", true, true);
                        }

                        var adt = new DataTable(ModuleName);
                        adt.Columns.Add("JetPath", typeof(string));
                        adt.Columns.Add("SQLServerName", typeof(string));
                        adt.Columns.Add("SQLDBName", typeof(string));
                        adt.Columns.Add("Register1", typeof(string));
                        adt.Columns.Add("Register2", typeof(string));
                        adt.Columns.Add("SQLFailoverPartner", typeof(string));
                        // No need to specify path for now.
                        adt.ReadXml(strFileName);
                        adt.AcceptChanges();
                        if (adt.Rows.Count > 0)
                        {
                            JetPath = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["JetPath"]);
                            SQLServerName = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLServerName"]);
                            SQLDBName = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLDBName"]);
                            this.Register1 = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["Register1"]);
                            this.Register2 = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["Register2"]);
                            SQLFailoverPartner = MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLFailoverPartner"]);
                        }

                        adt.Dispose();
                        adt = null;
                    }
                }

                JetPath = JetPath ?? "";
                SQLServerName = SQLServerName ?? "";
                SQLDBName = SQLDBName ?? "";
                SQLFailoverPartner = SQLFailoverPartner ?? "";
                if (JetPath != m_JetPath || SQLServerName != m_SQLServerName || SQLDBName != m_SQLDBName || SQLFailoverPartner != this._SQLFailoverPartner)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"SaveConnectionInfo Set JetPath={JetPath}, SQLServerName={SQLServerName}, SQLDBName={SQLDBName}, SQLFailoverPartner={SQLFailoverPartner}", true, true);
                    }

                    this.m_JetPath = JetPath ?? "";
                    this.m_SQLServerName = SQLServerName ?? "";
                    this.m_SQLDBName = SQLDBName ?? "";
                    this._SQLFailoverPartner = SQLFailoverPartner;
                }

                BuildConnectionString();
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                LockAdoNet.ReleaseMutex();
            }
        }

        public void WriteConnectionInfo(string InfoFolder = "", string InfoFileName = "")
        {
            int enterExitLevel = 0;
            try
            {
                enterExitLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.WriteConnectionInfo", EnterExitTraceLevels.Basic);
                this.LockAdoNet.WaitOne();
                if ((InfoFolder ?? string.Empty).Length == 0)
                {
                    InfoFolder = this.DBInfoFolder;
                }

                if ((InfoFileName ?? string.Empty).Length == 0)
                {
                    InfoFileName = this.DBInfoFileName;
                }

                string strFileName = MELRADEXBaseSource.cMELRADEX.MELRADEX_BackslashAtEnd(InfoFolder) + InfoFileName;
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DBFilePath=" + strFileName + "\r\n" + $"JetPath={JetPath}, SQLServerName={SQLServerName}, SQLDBName={SQLDBName}, SQLFailoverPartner={SQLFailoverPartner}", true, true);
                }

                var adt = new DataTable(ModuleName);
                adt.Columns.Add("JetPath", typeof(string));
                adt.Columns.Add("SQLServerName", typeof(string));
                adt.Columns.Add("SQLDBName", typeof(string));
                adt.Columns.Add("Register1", typeof(string));
                adt.Columns.Add("Register2", typeof(string));
                adt.Columns.Add("SQLFailoverPartner", typeof(string));
                if (File.Exists(strFileName))
                {
                    // No need to specify path for now.
                    adt.ReadXml(strFileName);
                    adt.AcceptChanges();
                }
                else if (!Directory.Exists(InfoFolder))
                {
                    Directory.CreateDirectory(InfoFolder);
                }

                if (adt.Rows.Count == 0)
                {
                    DataRow r = adt.NewRow();
                    r["JetPath"] = this.JetPath;
                    r["SQLServerName"] = this.SQLServerName;
                    r["SQLDBName"] = this.SQLDBName;
                    r["Register1"] = this.Register1 ?? "";
                    r["Register2"] = this.Register2 ?? "";
                    r["SQLFailoverPartner"] = this.SQLFailoverPartner ?? "";
                    adt.Rows.Add(r);
                }

                if (adt.Rows[0].RowState == DataRowState.Added || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["JetPath"]) != JetPath || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLServerName"]) != SQLServerName || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLDBName"]) != SQLDBName || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["Register1"]) != this.Register1 || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["Register2"]) != this.Register2 || MELRADEXBaseSource.cMELRADEX.MELRADEX_StringFromObj(adt.Rows[0]["SQLFailoverPartner"]) != this.SQLFailoverPartner)
                {
                    // Don't save it if it is identical
                    adt.Rows[0]["JetPath"] = this.JetPath;
                    adt.Rows[0]["SQLServerName"] = this.SQLServerName;
                    adt.Rows[0]["SQLDBName"] = this.SQLDBName;
                    adt.Rows[0]["Register1"] = this.Register1 ?? "";
                    adt.Rows[0]["Register2"] = this.Register2 ?? "";
                    adt.Rows[0]["SQLFailoverPartner"] = this.SQLFailoverPartner ?? "";
                    adt.AcceptChanges();
                    ForceAllUTCTimes(adt);
                    DateTime RetryCutoff = DateTime.UtcNow.AddSeconds(30d);
                    bool ReTryErr = false;
                    do
                    {
                        try
                        {
                            ReTryErr = false;
                            adt.WriteXml(strFileName, XmlWriteMode.WriteSchema);
                        }
                        catch (Exception ex)
                        {
                            MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(0, "", false, (int)-1, false, EventSeverity.None, EventCategory.MELRADEXLib, ex, "");
                            if (DateTime.UtcNow < RetryCutoff)
                            {
                                ReTryErr = true;
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    while (ReTryErr);
                }

                adt.Dispose();
                adt = null;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterExitLevel);
                this.LockAdoNet.ReleaseMutex();
            }
        }
    }
}
