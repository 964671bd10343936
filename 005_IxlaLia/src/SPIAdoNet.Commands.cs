/*
 * Runs SQL against either SQL Server through SqlClient or an OleDb source, chosen by m_SQLServer,
 * and either fills a DataTable or executes a command for a row count or a scalar value.
 * FillDataTable and the full ExecuteCmd and ExecutePreparedCmd overloads share one shape: pair
 * MELRADEXEnter with MELRADEXExit, hold the LockAdoNet mutex when asked, call OpenDatabase, then
 * run a retry loop in which HandleDataException decides after a failure whether to run the pass
 * again, wrap the error with the SQL text, or rethrow it. The shorter overloads only fill in
 * defaults and forward to the full one. Commands are bound to the shared connection and the
 * current SQLTransaction or OLETransaction. ExecutePreparedCmd hands the commands it builds back
 * to the caller through ref parameters.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Text;
using System.Threading;
using Microsoft.Data.SqlClient;
using LandaRia;
using VallaDex;
using SPICryptoLib;
using System.Data;
namespace IxlaLia;

using static MELRADEXBaseSource;

public partial class SPIAdoNet : IDisposable
{
    /// <summary>
    /// Fills a DataTable from a query or stored procedure and returns the table through DT and the
    /// row count through RecordsLoaded. The target is DT if the caller passed one, otherwise Table,
    /// otherwise a new table, and unless Append is true it is cleared first. For example, with DT
    /// null, Table set and Append true, DT ends up referring to Table and the fetched rows are
    /// added after its existing ones. A SqlCommand passed in is reused with fresh parameter values,
    /// and one built here is disposed before the method returns.
    /// </summary>
    public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout,
        object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded,
        ref SqlCommand SQLCommand, ref OleDbCommand OleCommand, bool UsePrepare)
    {
        var SaveTTL = default(int); // Save the incoming Timeout value introduced 10/28/14
        // Set only in the SQL Server branch when this call builds the SqlCommand itself; it tells
        // the inner finally to dispose that command and clear the caller's reference.
        var CommandSet = default(bool);
        var RetryLoop = true; // Retry after a time like when this is used by SSSDL
        var CloseDB = false; // Close DB connection at the discretion of the this MELRADEXAdoNet
        var StartTime = DateTime.UtcNow.AddMinutes(12.0d); // This gets reset by the MsgInterval Routine
        try
        {
            // The value returned here is handed back to MELRADEXExit in the outer finally, so each
            // enter is paired with an exit even when an exception escapes.
            SaveTTL = cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.FillDataTable");
            if (NeedLock)
            {
                // Held across the whole call, every retry pass included, and released in the outer
                // finally under the same NeedLock test; ReleaseMutex must run on the thread that
                // called WaitOne, and the finally of the same method keeps it there.
                LockAdoNet.WaitOne();
            }

            // Overwriting the argument means CommandSet is always true when a SqlCommand is built
            // below, so that command never outlives the call.
            UsePrepare = false;
            // Called once, before the retry loop; the CloseDB flag it sets through the ref
            // argument is acted on only in the outer finally, after all passes are done.
            OpenDatabase("", ref CloseDB);
            while (RetryLoop)
            {
                try
                {
                    // Both values are reset on every pass: the count so a failed pass cannot leave
                    // a stale number, and RetryLoop so the loop ends unless HandleDataException
                    // sets it back to true.
                    RecordsLoaded = 0;
                    RetryLoop = false;
                    if (CommandType != CommandType.Text)
                    {
                        UsePrepare = false; // Only for CommandType.Text
                    }

                    // On a retry pass DT is already set from the first pass, so with Append false
                    // the table is cleared again and rows from the failed pass are not kept.
                    if (DT is null)
                    {
                        if (Table is null)
                        {
                            DT = new DataTable();
                        }
                        else
                        {
                            DT = Table;
                            if (Append == false)
                            {
                                DT.Clear();
                                cMELRADEX.cMELRADEXLog.InsertMsg("Table cleared of all records. ", true, true);
                            }
                        }
                    }
                    else if (Append == false)
                    {
                        DT.Clear();
                        cMELRADEX.cMELRADEXLog.InsertMsg("Table cleared of all records. ", true, true);
                    }

                    if (m_SQLServer)
                    {
                        // The connection object is created on first use from m_DBConnString and
                        // kept in the shared field. DbDataAdapter.Fill opens a closed connection
                        // for the fill and closes it again, so it does not have to be open here.
                        if (SQLDBConnection is null)
                        {
                            SQLDBConnection = new SqlConnection();
                            SQLDBConnection.ConnectionString = m_DBConnString;
                        }

                        // A null SQLCommand means a new command is built, logged and given
                        // parameters from Params and ParamNames; a non-null one keeps its text,
                        // timeout, command type and parameter collection.
                        if (SQLCommand is null)
                        {
                            SQLCommand = new SqlCommand();
                            CommandSet = !UsePrepare;
                            SQLCommand.CommandText = SQL;
                            SQLCommand.CommandTimeout = CommandTimeout;
                            SQLCommand.CommandType = CommandType;
                            SQLCommand.Connection = SQLDBConnection;
                            // Reading SQLTransaction at this point binds the command to whatever
                            // transaction the shared field holds when the call is made.
                            SQLCommand.Transaction = SQLTransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(SQLCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(SQLCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            LoadSQLParameters(SQLCommand, Params, ParamNames);
                        }
                        else
                        {
                            // A reused command is re-bound to the current connection and
                            // transaction, since either may have been replaced since it was built;
                            // only the values in Params are applied, and ParamNames is not
                            // consulted.
                            SQLCommand.Connection = SQLDBConnection;
                            SQLCommand.Transaction = SQLTransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(SQLCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(SQLCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            SetSQLParameterValues(SQLCommand, Params);
                        }

                        using (var SQLDataAdapter = new SqlDataAdapter())
                        {
                            SQLDataAdapter.SelectCommand = SQLCommand;
                            // Fill returns the number of rows added or refreshed in DT, which
                            // becomes RecordsLoaded.
                            RecordsLoaded = SQLDataAdapter.Fill(DT);
                        }
                    }
                    else
                    {
                        // The OleDb path mirrors the SQL Server one but never sets CommandSet, so
                        // an OleDbCommand built here is not disposed and stays with the caller
                        // through OleCommand.
                        if (OleDBConnection is null)
                        {
                            OleDBConnection = new OleDbConnection();
                            OleDBConnection.ConnectionString = m_DBConnString;
                        }

                        if (OleCommand is null)
                        {
                            OleCommand = new OleDbCommand();
                            OleCommand.CommandText = SQL;
                            OleCommand.CommandTimeout = CommandTimeout;
                            OleCommand.CommandType = CommandType;
                            OleCommand.Connection = OleDBConnection;
                            OleCommand.Transaction = OLETransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(OleCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(OleCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            LoadOleParameters(OleCommand, Params, ParamNames);
                        }
                        else
                        {
                            OleCommand.Connection = OleDBConnection;
                            OleCommand.Transaction = OLETransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(OleCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(OleCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            SetOleParameterValues(OleCommand, Params);
                        }

                        using (var OleDataAdapter = new OleDbDataAdapter())
                        {
                            OleDataAdapter.SelectCommand = OleCommand;
                            RecordsLoaded = OleDataAdapter.Fill(DT);
                        }
                    }

                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        cMELRADEX.cMELRADEXLog.InsertMsg(RecordsLoaded
                                               + " records loaded or refreshed. TransactionNestingLevel="
                                               + TransactionNestingLevel, true, true);
                    }
                }
                catch (Exception Exc)
                {
                    bool Hardware = false, SeriousError = false;
                    string ExcNumber = "";
                    int ADOErrorNumber = 0;
                    // HandleDataException decides the fate of a failed pass: false means the error
                    // is rethrown unchanged below, true with RetryLoop set runs the pass again,
                    // and true with RetryLoop cleared ends with a wrapped exception. StartTime is
                    // computed once before the loop, so every pass hands it the same value.
                    if (HandleDataException(Exc, DT, ref RetryLoop, StartTime, false, ref ExcNumber,
                            ref ADOErrorNumber, ref Hardware, ref SeriousError))
                    {
                        if (RetryLoop == false)
                        {
                            // we got back an indication that we really should abort here. Upgraded here 08/17/10 to refine the otherwise fatal exception message

                            if (ExcNumber == "3073")
                            {
                                DisplayDataAdapter(); // Do this graffiti only for this particular error
                            }

                            // The wrapped message joins the formatted exception text with the SQL
                            // that failed, and the original exception is kept as the
                            // InnerException.
                            var msb = new StringBuilder(512);
                            msb.Append(MELRADEXException.MELRADEX_ExceptionMessage(Exc));
                            msb.Append(Environment.NewLine);
                            msb.Append("SQL=");
                            msb.Append(SQL);
                            if (DT is not null)
                            {
                                var ErrCount = default(int);
                                // DataTable.GetErrors returns the rows whose RowError is set, and
                                // at most the first four are appended. With ten error rows,
                                // indices 0 to 3 are added and the loop breaks when ErrCount
                                // reaches 4.
                                DataRow[] RowErrors = null; // Added 1/7/09 This gets the first four data row errors (if any)
                                if (DT.HasErrors == true)
                                {
                                    RowErrors = DT.GetErrors();
                                    for (ErrCount = 0; ErrCount < RowErrors.GetLength(0); ErrCount += 1)
                                    {
                                        if (ErrCount > 3)
                                        {
                                            break;
                                        }

                                        msb.Append(Environment.NewLine);
                                        msb.Append(RowErrors[ErrCount].RowError);
                                    }
                                }
                            }

                            throw new Exception(msb.ToString(), Exc);
                        }
                    }
                    else
                    {
                        // Looks like we had a really bad fatal error here of some kind. Just display it to the developer and re-throw it
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc, "", "");
                        // A bare throw keeps the original stack trace; the outer catch then passes
                        // the same exception through MELRADEX_AssertErrAttach a second time before
                        // rethrowing it.
                        throw;
                    }
                }
                finally
                {
                    // Runs after every pass, successful or not, so a command built here is
                    // disposed and the caller's reference cleared before any retry; the next pass
                    // then finds SQLCommand null and builds a new command from SQL,
                    // CommandTimeout, Params and ParamNames.
                    if (CommandSet)
                    {
                        if (m_SQLServer)
                        {
                            SQLCommand.Dispose();
                            SQLCommand = null;
                        }
                        else
                        {
                            OleCommand.Dispose();
                            OleCommand = null;
                        }
                    }
                }
            }
        }
        catch (Exception ex2)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex2, "", "");
            throw;
        }
        finally
        {
            // The connection is closed once, after the retry loop has finished, and only when
            // OpenDatabase set the flag.
            if (CloseDB == true)
            {
                this.CloseDB(false);
            }

            cMELRADEX.MELRADEXExit(SaveTTL);
            if (NeedLock)
            {
                // The mutex is released last, after MELRADEXExit, and only under the same NeedLock
                // flag used to take it.
                LockAdoNet.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Returns the rows affected with ScalarValue left as it was, because ReturnScalar is passed as
    /// false.
    /// </summary>
    public int ExecuteCmd(string SQL, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames,
        ref object ScalarValue)
    {
        return ExecuteCmd(SQL, CommandType, CommandTimeout, Params, ParamNames, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, CommandType, CommandTimeout, Params, ParamNames, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, CommandType CommandType, int CommandTimeout, object[] Params)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, CommandType, CommandTimeout, Params, null, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, CommandType CommandType, int CommandTimeout)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, CommandType, CommandTimeout, null, null, ref ScalarValue, false);
    }

    /// <summary>
    /// Overloads without a timeout use 600; CommandTimeout on ADO.NET commands is measured in
    /// seconds.
    /// </summary>
    public int ExecuteCmd(string SQL, CommandType CommandType)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, CommandType, 600, null, null, ref ScalarValue, false);
    }

    /// <summary>
    /// Simplest form: a text command, a 600-second timeout, no parameters, and the lock taken
    /// through the overload that supplies NeedLock.
    /// </summary>
    public int ExecuteCmd(string SQL)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, CommandType.Text, 600, null, null, ref ScalarValue, false);
    }

    /// <summary>
    /// Supplies NeedLock as true, so every ExecuteCmd overload without a NeedLock argument waits on
    /// LockAdoNet.
    /// </summary>
    public int ExecuteCmd(string SQL, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames,
        ref object ScalarValue, bool ReturnScalar)
    {
        return ExecuteCmd(SQL, true, CommandType, CommandTimeout, Params, ParamNames, ref ScalarValue, ReturnScalar);
    }

    /// <summary>
    /// The NeedLock overloads let a caller pass false to skip both the WaitOne and the
    /// ReleaseMutex.
    /// </summary>
    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType, int CommandTimeout, object[] Params,
        string[] ParamNames, ref object ScalarValue)
    {
        return ExecuteCmd(SQL, NeedLock, CommandType, CommandTimeout, Params, ParamNames, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType, int CommandTimeout, object[] Params,
        string[] ParamNames)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, NeedLock, CommandType, CommandTimeout, Params, ParamNames, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType, int CommandTimeout, object[] Params)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, NeedLock, CommandType, CommandTimeout, Params, null, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType, int CommandTimeout)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, NeedLock, CommandType, CommandTimeout, null, null, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, NeedLock, CommandType, 600, null, null, ref ScalarValue, false);
    }

    public int ExecuteCmd(string SQL, bool NeedLock)
    {
        object ScalarValue = null;
        return ExecuteCmd(SQL, NeedLock, CommandType.Text, 600, null, null, ref ScalarValue, false);
    }

    /// <summary>
    /// Executes one command and returns either the rows affected from ExecuteNonQuery or, when
    /// ReturnScalar is true, 1 if ExecuteScalar produced a value that is neither null nor DBNull
    /// and 0 otherwise, with the value placed in ScalarValue. For example, a scalar query yielding
    /// 42 sets ScalarValue to 42 and returns 1, while one yielding no rows leaves null and returns
    /// 0.
    /// </summary>
    public int ExecuteCmd(string SQL, bool NeedLock, CommandType CommandType, int CommandTimeout, object[] Params,
        string[] ParamNames, ref object ScalarValue, bool ReturnScalar)
    {
        int iReturn = default;
        var SaveTTL = default(int); // Save the incoming Timeout value introduced 10/28/14
        var RetryLoop = true;
        var CloseDB = false;
        var StartTime = DateTime.UtcNow.AddMinutes(12.0d); // This gets reset by the MsgInterval Routine
        // Set only through the last ref argument of HandleDataException; while true, the inner
        // finally commits, and the fatal branch rolls back and clears it first so no commit
        // follows.
        bool EndLocalTransaction = default; // Added 01/29/2014
        try
        {
            SaveTTL = cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.ExecuteCmd");
            if (NeedLock)
            {
                LockAdoNet.WaitOne();
            }

            while (RetryLoop)
            {
                try
                {
                    RetryLoop = false;
                    // Unlike FillDataTable, OpenDatabase runs inside the loop and CloseDB is acted
                    // on in the inner finally, so each pass opens and, when flagged, closes the
                    // connection on its own.
                    OpenDatabase("", ref CloseDB);
                    if (m_SQLServer) // SQL Server
                    {
                        // The using declaration disposes the command at the end of this branch, so
                        // a retry pass always builds a new one and no command is handed back to
                        // the caller.
                        using var SQLCommand = new SqlCommand();
                        SQLCommand.CommandText = SQL;
                        SQLCommand.CommandTimeout = CommandTimeout;
                        SQLCommand.CommandType = CommandType;
                        SQLCommand.Connection = SQLDBConnection;
                        SQLCommand.Transaction = SQLTransaction; // Changed here and below on 10/080/2014
                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            var msb = new StringBuilder(512);
                            msb.Append("SQL=");
                            msb.Append(SQLCommand.CommandText);
                            msb.Append(", CommandType=");
                            msb.Append(SQLCommand.CommandType.ToString());
                            cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                        }

                        // Parameters are built anew from Params and ParamNames for each command;
                        // overloads that omit them pass null.
                        LoadSQLParameters(SQLCommand, Params, ParamNames);
                        if (ReturnScalar) // Changed here and below on 10/08/2014
                        {
                            ScalarValue = SQLCommand.ExecuteScalar();

                            // Added next 17 lines 06/03/2015 to fix the return value problem
                            if (ScalarValue is null || Convert.IsDBNull(ScalarValue))
                            {
                                iReturn = 0;
                            }
                            else
                            {
                                iReturn = 1;
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    cMELRADEX.cMELRADEXLog.InsertMsg("ScalarValue=" + ScalarValue.ToString(), true, true);
                                }
                            }
                        }
                        else
                        {
                            // ExecuteNonQuery reports rows affected for INSERT, UPDATE and DELETE
                            // and -1 for other statement types, and that value is returned
                            // unchanged.
                            iReturn = SQLCommand.ExecuteNonQuery();
                        }
                    } // Executed SQL Server 
                    else // Executed Access
                    {
                        using var OleCommand = new OleDbCommand();
                        OleCommand.CommandText = SQL;
                        OleCommand.CommandTimeout = CommandTimeout;
                        OleCommand.CommandType = CommandType;
                        OleCommand.Connection = OleDBConnection;
                        // The transaction is taken from the item Peek returns from
                        // m_OLETransaction, and only when m_TransNestIndex is zero or more;
                        // otherwise the command runs with no transaction attached.
                        if (m_TransNestIndex >= 0)
                        {
                            OleCommand.Transaction = m_OLETransaction.Peek(); // Ignore Implicit Transaction if UAC Off
                        }

                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            var msb = new StringBuilder(512);
                            msb.Append("SQL=");
                            msb.Append(OleCommand.CommandText);
                            msb.Append(", CommandType=");
                            msb.Append(OleCommand.CommandType.ToString());
                            cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                        }

                        LoadOleParameters(OleCommand, Params, ParamNames);
                        if (ReturnScalar) // Changed here and above on 10/08/2014
                        {
                            ScalarValue = OleCommand.ExecuteScalar();

                            // Added next 17 lines 06/03/2015 to fix the return value problem
                            if (ScalarValue is null || Convert.IsDBNull(ScalarValue))
                            {
                                iReturn = 0;
                            }
                            else
                            {
                                iReturn = 1;
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    cMELRADEX.cMELRADEXLog.InsertMsg("ScalarValue=" + ScalarValue.ToString(), true, true);
                                }
                            }
                        }
                        else
                        {
                            iReturn = OleCommand.ExecuteNonQuery();
                        }
                    } // Executed Access

                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        cMELRADEX.cMELRADEXLog.InsertMsg(iReturn
                                               + " records affected by command. TransactionNestingLevel=" +
                                               TransactionNestingLevel, true, true);
                    }
                }
                catch (Exception Exc)
                {
                    bool Hardware = false;
                    string ExcNumber = "";
                    int ADOErrorNumber = 0;
                    // Same contract as in FillDataTable, except that no table is passed and the
                    // last flag is EndLocalTransaction, which links the handler's result to the
                    // commit or rollback done below.
                    if (HandleDataException(Exc, null, ref RetryLoop, StartTime, false, ref ExcNumber,
                            ref ADOErrorNumber, ref Hardware, ref EndLocalTransaction))
                    {
                        if (RetryLoop == false)
                        {
                            if (ExcNumber == "3073")
                            {
                                // Upgraded here 08/17/10 to refine the otherwise fatal exception message
                                DisplayDataAdapter(); // Do this graffiti only for this particular error
                            }

                            var msb = new StringBuilder(512);
                            msb.Append(MELRADEXException.MELRADEX_ExceptionMessage(Exc));
                            msb.Append(Environment.NewLine);
                            msb.Append("SQL=");
                            msb.Append(SQL);
                            throw new Exception(msb.ToString(), Exc);
                        }
                    }
                    else
                    {
                        // Looks like we had a really bad fatal error here of some kind. Just display it to the developer and re-throw it
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc, "", "");
                        // Rolling back and clearing the flag before the rethrow keeps the inner
                        // finally, which still runs, from committing the same transaction.
                        if (EndLocalTransaction)
                        {
                            RollbackTransaction(false);
                            EndLocalTransaction = false;
                        }

                        throw;
                    }
                }
                finally
                {
                    // Runs after every pass while the flag is still set, including passes that end
                    // in a retry or a wrapped exception.
                    if (EndLocalTransaction == true) // Added here 01/29/2014
                    {
                        CommitTransaction(false);
                    }

                    if (CloseDB == true)
                    {
                        this.CloseDB(false);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // Here MELRADEXExit runs before ReleaseMutex, the same order FillDataTable uses.
            cMELRADEX.MELRADEXExit(SaveTTL);
            if (NeedLock)
            {
                LockAdoNet.ReleaseMutex();
            }
        }

        // Reached only when no exception escaped the loop, so iReturn holds the result of the last
        // pass, which succeeded.
        return iReturn;
    }

    /// <summary>
    /// Forwards with ReturnScalar false; no ExecutePreparedCmd overload has a NeedLock argument, so
    /// each one waits on LockAdoNet.
    /// </summary>
    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand,
        int CommandTimeout, object[] Params, string[] ParamNames, ref object ScalarValue)
    {
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, CommandTimeout, Params, ParamNames,
            ref ScalarValue, false);
        return iReturn;
    }

    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand,
        int CommandTimeout, object[] Params, string[] ParamNames)
    {
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, CommandTimeout, Params, ParamNames,
            ref ScalarValue, false);
        return iReturn;
    }

    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand,
        int CommandTimeout, object[] Params)
    {
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, CommandTimeout, Params, null,
            ref ScalarValue, false);
        return iReturn;
    }

    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand,
        int CommandTimeout)
    {
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, CommandTimeout, null, null,
            ref ScalarValue, false);
        return iReturn;
    }

    /// <summary>
    /// Overloads without a timeout use 60 seconds here, not the 600 used by ExecuteCmd.
    /// </summary>
    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand)
    {
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, 60, null, null, ref ScalarValue, false);
        return iReturn;
    }

    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand)
    {
        OleDbCommand OleCommand = null;
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, 60, null, null, ref ScalarValue, false);
        return iReturn;
    }

    public int ExecutePreparedCmd(string SQL)
    {
        SqlCommand SQLCommand = null;
        OleDbCommand OleCommand = null;
        object ScalarValue = null;
        var iReturn = ExecutePreparedCmd(SQL, ref SQLCommand, ref OleCommand, 60, null, null, ref ScalarValue, false);
        return iReturn;
    }

    /// <summary>
    /// Runs a text command through the commands held in the ref parameters, which give the caller
    /// back the commands this call built. Both refs are cleared on entry, so the reuse branches run
    /// only on a retry pass whose command survived. The return value follows the ExecuteCmd rule:
    /// rows affected, or 1 or 0 for a scalar that is or is not null or DBNull.
    /// </summary>
    public int ExecutePreparedCmd(string SQL, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand,
        int CommandTimeout, object[] Params, string[] ParamNames, ref object ScalarValue, bool ReturnScalar)
    {
        int iReturn = default;
        var SaveTTL = default(int); // Save the incoming Timeout value introduced 10/28/14
        var RetryLoop = true;
        var CloseDB = false;
        var StartTime = DateTime.UtcNow.AddMinutes(12.0d); // This gets reset by the MsgInterval Routine
        bool EndLocalTransaction = default; // Added 01/29/2014
        try
        {
            // The lock is taken before MELRADEXEnter. The finally releases it before MELRADEXExit,
            // which is the reverse of the order used in FillDataTable.
            LockAdoNet.WaitOne();
            SaveTTL = cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.ExecutePreparedCmd");
            // Clearing both refs discards any command the caller passed in, so the first pass
            // always goes through LoadSQLParameters or LoadOleParameters.
            SQLCommand = null;
            OleCommand = null;
            while (RetryLoop)
            {
                try
                {
                    RetryLoop = false;
                    OpenDatabase("", ref CloseDB);
                    if (m_SQLServer)
                    {
                        if (SQLCommand is null)
                        {
                            SQLCommand = new SqlCommand();
                            SQLCommand.CommandText = SQL;
                            SQLCommand.CommandTimeout = CommandTimeout;
                            // The command type is fixed to Text whatever SQL is supplied.
                            SQLCommand.CommandType = CommandType.Text;
                            SQLCommand.Connection = SQLDBConnection;
                            SQLCommand.Transaction = SQLTransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(SQLCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(SQLCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            LoadSQLParameters(SQLCommand, Params, ParamNames);
                        }
                        else
                        {
                            // A command kept from an earlier pass is re-bound to the current
                            // connection and transaction and given only new parameter values; the
                            // log line begins with "Prepared SQL=" to mark this case.
                            SQLCommand.Connection = SQLDBConnection;
                            SQLCommand.Transaction = SQLTransaction; // Added here on 10/08/2014
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("Prepared SQL=");
                                msb.Append(SQLCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(SQLCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            SetSQLParameterValues(SQLCommand, Params);
                        }

                        if (ReturnScalar) // Changed here and below on 10/08/2014
                        {
                            ScalarValue = SQLCommand.ExecuteScalar();

                            // Added next 17 lines 06/03/2015 to fix the return value problem
                            if (ScalarValue is null || Convert.IsDBNull(ScalarValue))
                            {
                                iReturn = 0;
                            }
                            else
                            {
                                iReturn = 1;
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    cMELRADEX.cMELRADEXLog.InsertMsg("ScalarValue=" + ScalarValue.ToString(), true, true);
                                }
                            }
                        }
                        else
                        {
                            iReturn = SQLCommand.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        if (OleCommand is null)
                        {
                            OleCommand = new OleDbCommand();
                            OleCommand.CommandText = SQL;
                            OleCommand.CommandTimeout = CommandTimeout;
                            OleCommand.CommandType = CommandType.Text;
                            OleCommand.Connection = OleDBConnection;
                            OleCommand.Transaction = OLETransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("SQL=");
                                msb.Append(OleCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(OleCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            LoadOleParameters(OleCommand, Params, ParamNames);
                        }
                        else
                        {
                            OleCommand.Connection = OleDBConnection;
                            OleCommand.Transaction = OLETransaction;
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                var msb = new StringBuilder(512);
                                msb.Append("Prepared SQL=");
                                msb.Append(OleCommand.CommandText);
                                msb.Append(", CommandType=");
                                msb.Append(OleCommand.CommandType.ToString());
                                cMELRADEX.cMELRADEXLog.InsertMsg(msb.ToString(), false, true);
                            }

                            SetOleParameterValues(OleCommand, Params);
                        }

                        if (ReturnScalar) // Changed here and below on 10/08/2014
                        {
                            ScalarValue = OleCommand.ExecuteScalar();

                            // Added next 17 lines 06/03/2015 to fix the return value problem
                            if (ScalarValue is null || Convert.IsDBNull(ScalarValue))
                            {
                                iReturn = 0;
                            }
                            else
                            {
                                iReturn = 1;
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    cMELRADEX.cMELRADEXLog.InsertMsg("ScalarValue=" + ScalarValue.ToString(), true, true);
                                }
                            }
                        }
                        else
                        {
                            iReturn = OleCommand.ExecuteNonQuery();
                        }
                    }

                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        cMELRADEX.cMELRADEXLog.InsertMsg(iReturn
                                               + " records affected by command. TransactionNestingLevel=" +
                                               TransactionNestingLevel, true, true);
                    }
                }
                catch (Exception Exc)
                {
                    bool Hardware = false;
                    string ExcNumber = "";
                    int ADOErrorNumber = 0;
                    if (HandleDataException(Exc, null, ref RetryLoop, StartTime, false, ref ExcNumber,
                            ref ADOErrorNumber, ref Hardware, ref EndLocalTransaction))
                    {
                        if (RetryLoop == false)
                        {
                            if (ExcNumber == "3073")
                            {
                                // Upgraded here 08/17/10 to refine the otherwise fatal exception message
                                DisplayDataAdapter(); // Do this graffiti only for this particular error
                            }

                            var msb = new StringBuilder(512);
                            msb.Append(MELRADEXException.MELRADEX_ExceptionMessage(Exc));
                            msb.Append(Environment.NewLine);
                            msb.Append("SQL=");
                            msb.Append(SQL);
                            throw new Exception(msb.ToString(), Exc);
                        }
                        else if (Hardware && IsSqlServer)
                        {
                            SQLCommand?.Dispose(); // This was a communications issue - recreate the command next pass
                            SQLCommand = null;
                        }
                    }
                    else
                    {
                        // Looks like we had a really bad fatal error here of some kind. Just display it to the developer and re-throw it
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc, "", "");
                        if (EndLocalTransaction)
                        {
                            RollbackTransaction(false);
                            EndLocalTransaction = false;
                        }

                        throw;
                    }
                }
                finally
                {
                    // Same commit rule as in ExecuteCmd, and the connection is also closed per
                    // pass, since OpenDatabase runs inside the loop.
                    if (EndLocalTransaction == true) // Added here 01/29/2014
                    {
                        CommitTransaction(false);
                    }

                    if (CloseDB == true)
                    {
                        this.CloseDB(false);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            LockAdoNet.ReleaseMutex();
            cMELRADEX.MELRADEXExit(SaveTTL);
        }

        // Any command built here is still referenced by SQLCommand or OleCommand when the method
        // returns, after the mutex has been released.
        return iReturn;
    }
}
