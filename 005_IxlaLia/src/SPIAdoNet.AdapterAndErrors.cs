using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Transactions;
using Microsoft.Data.SqlClient;
using LandaRia;
using VallaDex;

namespace IxlaLia
{
    /// <summary>
    /// Provides wrappers for ADO.NET data access methods using Access (JET) or SQL Server interchangeably under the same interface.
    /// </summary>
    public partial class SPIAdoNet : IDisposable
    {
        /// <summary>
        /// Receives the severe-error text built in HandleDataException: the formatted 7038 message
        /// and the database path, followed by the exception details.
        /// </summary>
        public delegate void SevereDBErrorDelegate(string ErrorMessage);

        /// <summary>
        /// Updates database from a dataset preserving datatypes if a SQL connection is used.
        /// </summary>
        /// <param name="Tbl">The table whose changes are written to the database.</param>
        /// <param name="daSQL">The SQL Server data adapter, if any.</param>
        /// <param name="daOle">The OLE DB data adapter, if any.</param>
        /// <returns>The number of rows updated.</returns>
        /// <exception cref="System.Data.DBConcurrencyException"></exception>
        /// <exception cref="System.Data.OleDb.OleDbException"></exception>
        /// <exception cref="Microsoft.Data.SqlClient.SqlException"></exception>
        public int DataAdapterUpdate(DataTable Tbl, SqlDataAdapter daSQL = null, OleDbDataAdapter daOle = null)
        {
            int iRetVal = 0;
            int iStack = 0;
            bool pLocalOpened = false;
            bool RetryNeeded = true;
            // One five-minute budget covers every retry of this call, not each attempt separately.
            DateTime RetryEndTime = DateTime.UtcNow.AddMinutes(5.0);
            bool TransactionStarted = false;
            bool PreparedRetry = false;
            DataTable ChangesTable = Tbl.GetChanges();

            // GetChanges returns null when the table has no pending changes, so nothing is written
            // and the lock is never taken.
            if (ChangesTable == null || ChangesTable.Rows.Count == 0)
                return 0;

            try
            {
                // The lock is held across all retries, so no other call on this instance can use
                // the connection while the loop sleeps or reconnects. It is released in the outer
                // finally on every exit path.
                this.LockAdoNet.WaitOne();
                iStack = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.DataAdapterUpdate " + Tbl.TableName);
                
                #region Main Update and Retry Loop
                while (RetryNeeded)
                {
                    try
                    {
                        RetryNeeded = false;
                        // This runs on every pass, because a failed attempt may have closed and
                        // reopened the database inside HandleDataException.
                        pLocalOpened = SetConnection(Tbl, ref daSQL, ref daOle);
                        AllowSQLPrepares = false;

                        // A local transaction is started only when no outer transaction is active
                        // and the SQL adapter sends one row per batch, or when OLE DB is used.
                        // Otherwise the update runs in whatever transaction is already current.
                        if (!PreparedRetry && !TransactionActive)
                        {
                            if (daSQL == null || daSQL.UpdateBatchSize == 1)
                            {
                                if (daSQL == null || !AllowSQLPrepares)
                                {
                                    BeginTransaction();
                                    TransactionStarted = true;
                                }
                            }
                        }

                        // Commands must carry the connection's pending local transaction before
                        // Update runs. The assignment is repeated each pass because a retry may
                        // bring a new transaction.
                        if (IsSqlServer)
                        {
                            daSQL.InsertCommand.Transaction = SQLTransaction;
                            daSQL.UpdateCommand.Transaction = SQLTransaction;
                            daSQL.DeleteCommand.Transaction = SQLTransaction;
                            iRetVal = daSQL.Update(Tbl);
                        }
                        else
                        {
                            daOle.InsertCommand.Transaction = OLETransaction;
                            daOle.UpdateCommand.Transaction = OLETransaction;
                            daOle.DeleteCommand.Transaction = OLETransaction;
                            iRetVal = daOle.Update(Tbl);
                        }

                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} rows updated in {1}. TransactionNestingLevel={2}", iRetVal, Tbl.TableName, TransactionNestingLevel));
                    }

                    #region Exceptions
                    catch (Exception ex)
                    {
                        bool pRegenerateCmds = false;
                        string pSQLState = "";
                        int pNativeError = 0;
                        // HandleDataException rolls back and clears TransactionStarted on SQL
                        // Server and OLE DB errors. It leaves a concurrency failure's transaction
                        // open.
                        if (HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, false, ref pSQLState, ref pNativeError, ref pRegenerateCmds, ref TransactionStarted))
                        {
                            if (pSQLState == "3073")
                            {
                                DisplayDataAdapter();
                                throw;
                            }
                            else if (!RetryNeeded)
                            {
                                throw;
                            }
                            else if (pRegenerateCmds && IsSqlServer)
                            {
                                // Each command is replaced with a clone, and the old command is
                                // disposed before the next attempt.
                                SqlCommand newCmd = null;
                                newCmd = CloneSQLCommand(daSQL.InsertCommand);
                                daSQL.InsertCommand.Dispose();
                                daSQL.InsertCommand = newCmd;
                                newCmd = CloneSQLCommand(daSQL.UpdateCommand);
                                daSQL.UpdateCommand.Dispose();
                                daSQL.UpdateCommand = newCmd;
                                newCmd = CloneSQLCommand(daSQL.DeleteCommand);
                                daSQL.DeleteCommand.Dispose();
                                daSQL.DeleteCommand = newCmd;
                            }
                        }
                        else
                        {
                            // An exception that isn't a recognised database exception is never
                            // retried. Any transaction this call started is rolled back before the
                            // exception goes up.
                            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                            if (TransactionStarted)
                            {
                                RollbackTransaction();
                                TransactionStarted = false;
                            }
                            if (pSQLState == "3073")
                            {
                                DisplayDataAdapter();
                            }
                            throw;
                        }
                    }
                    #endregion
                    finally
                    {
                        // Only a transaction still marked as started reaches this point. After a
                        // concurrency failure, that means the rows the adapter wrote before the
                        // conflicting row are committed before any retry.
                        if (TransactionStarted)
                            CommitTransaction();

                        // This points the commands at whatever transaction the connection holds
                        // after the commit or rollback. A later update then doesn't reuse a
                        // finished transaction.
                        if (IsSqlServer)
                        {
                            daSQL.InsertCommand.Transaction = SQLTransaction;
                            daSQL.UpdateCommand.Transaction = SQLTransaction;
                            daSQL.DeleteCommand.Transaction = SQLTransaction;
                        }
                        else
                        {
                            daOle.InsertCommand.Transaction = OLETransaction;
                            daOle.UpdateCommand.Transaction = OLETransaction;
                            daOle.DeleteCommand.Transaction = OLETransaction;
                        }
                        // The connection is closed only if SetConnection opened it for this call.
                        // A connection the caller opened stays open.
                        if (pLocalOpened)
                            CloseDB();
                    }
                }
                #endregion
                return iRetVal;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iStack);
                // This is released after MELRADEXExit, so trace exit happens while the lock is
                // still held.
                LockAdoNet.ReleaseMutex();
            }
        }

        // The adapters SetConnection last readied, shown by DisplayDataAdapter.
        private SqlDataAdapter m_DataAdapterSQL;
        private OleDbDataAdapter m_DataAdapterOle;

        /// <summary>
        /// Opens the database for DataAdapterUpdate and readies the adapter of the connection in
        /// use: one selecting all of Tbl is made when none is given, its insert, update and delete
        /// commands are built, and its commands are put on the current connection.
        /// Returns true when this call opened the database, so the caller closes it again.
        /// </summary>
        private bool SetConnection(DataTable Tbl, ref SqlDataAdapter daSQL, ref OleDbDataAdapter daOle)
        {
            bool Opened = false;
            OpenDatabase("", ref Opened);
            if (IsSqlServer)
            {
                if (daSQL == null)
                    daSQL = new SqlDataAdapter(new SqlCommand("SELECT * FROM [" + Tbl.TableName + "]"));
                daSQL.SelectCommand.Connection = SQLDBConnection;
                daSQL.SelectCommand.Transaction = SQLTransaction;
                SaveGeneratedCommands(daSQL, null, Tbl);
                foreach (SqlCommand Cmd in new[] { daSQL.InsertCommand, daSQL.UpdateCommand, daSQL.DeleteCommand })
                    Cmd.Connection = SQLDBConnection;
                m_DataAdapterSQL = daSQL;
            }
            else
            {
                if (daOle == null)
                    daOle = new OleDbDataAdapter(new OleDbCommand("SELECT * FROM [" + Tbl.TableName + "]"));
                daOle.SelectCommand.Connection = OleDBConnection;
                daOle.SelectCommand.Transaction = OLETransaction;
                SaveGeneratedCommands(null, daOle, Tbl);
                foreach (OleDbCommand Cmd in new[] { daOle.InsertCommand, daOle.UpdateCommand, daOle.DeleteCommand })
                    Cmd.Connection = OleDBConnection;
                m_DataAdapterOle = daOle;
            }
            return Opened;
        }

        /// <summary>A copy of the command, with its text, connection, transaction and parameters.</summary>
        private static SqlCommand CloneSQLCommand(SqlCommand Command)
        {
            return Command.Clone();
        }

        /// <summary>A copy of the command, with its text, connection, transaction and parameters.</summary>
        private static OleDbCommand CloneOleCommand(OleDbCommand Command)
        {
            return Command.Clone();
        }

        /// <summary>
        /// Writes the commands of the adapter last readied by SetConnection, with their parameters,
        /// to the log.
        /// </summary>
        private void DisplayDataAdapter()
        {
            var Msg = new System.Text.StringBuilder(512);
            DbDataAdapter Adapter = IsSqlServer ? m_DataAdapterSQL : m_DataAdapterOle;
            if (Adapter != null)
            {
                foreach (var (Name, Cmd) in new (string, DbCommand)[] { ("Select", Adapter.SelectCommand), ("Insert", Adapter.InsertCommand), ("Update", Adapter.UpdateCommand), ("Delete", Adapter.DeleteCommand) })
                {
                    if (Cmd == null)
                        continue;
                    Msg.Append(Name).Append("Command=").Append(Cmd.CommandText).Append(Environment.NewLine);
                    foreach (DbParameter Prm in Cmd.Parameters)
                        Msg.Append("  ").Append(Prm.ParameterName).Append(" SourceColumn=").Append(Prm.SourceColumn).Append(" SourceVersion=").Append(Prm.SourceVersion).Append(Environment.NewLine);
                }
            }
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DataAdapter:" + Environment.NewLine + Msg, true, false);
        }

        /// <summary>
        /// Builds the insert, update and delete commands once. It does nothing when the adapter
        /// already has an UpdateCommand.
        /// </summary>
        private void SaveGeneratedCommands(SqlDataAdapter SQLAdapter = null, OleDbDataAdapter OleAdapter = null, DataTable Table = null)
        {
            int Attempts = 0;
            bool DoRetry = false;
            // Retries up to 10 times, one second apart. That gives at most 11 attempts and about
            // 10 seconds of waiting before the InvalidOperationException is rethrown.
            do
            {
                DoRetry = false;
                try
                {
                    if (IsSqlServer)
                    {
                        if (SQLAdapter.UpdateCommand == null)
                        {
                            using (SqlCommandBuilder cb = new SqlCommandBuilder(SQLAdapter))
                            {
                                // Bracket quoting lets table and column names that contain spaces
                                // or reserved words appear in the generated SQL.
                                cb.QuotePrefix = "[";
                                cb.QuoteSuffix = "]";
                                // SetAllValues makes the generated UPDATE set every column, not
                                // only the changed ones.
                                cb.SetAllValues = true;
                                // Any pending transaction is committed before the builder queries
                                // the table schema through the adapter's select command.
                                CommitTransaction(true);
                                // Cloned copies are kept, so the adapter's commands don't belong
                                // to the builder disposed at the end of this block.
                                SQLAdapter.InsertCommand = CloneSQLCommand(cb.GetInsertCommand(true));
                                // 600 seconds, which is ten minutes, for each generated command.
                                SQLAdapter.InsertCommand.CommandTimeout = 600;
                                SQLAdapter.UpdateCommand = CloneSQLCommand(cb.GetUpdateCommand(true));
                                SQLAdapter.UpdateCommand.CommandTimeout = 600;
                                SQLAdapter.DeleteCommand = CloneSQLCommand(cb.GetDeleteCommand(true));
                                SQLAdapter.DeleteCommand.CommandTimeout = 600;
                            }
                            // Sql Cmd Builder sets both original and current values to the same thing.
                            // Remove the original parameters for non-primary keys.
                            if (!(Table == null) && Table.PrimaryKey != null)
                            {
                                SqlParameter p = null;
                                // The loop walks backwards, so RemoveAt doesn't shift parameters
                                // that haven't been visited yet. Only Original-version parameters
                                // of non-key columns are dropped, which leaves the key columns in
                                // the WHERE match.
                                for (int i = (SQLAdapter.UpdateCommand.Parameters.Count - 1); i >= 0; i -= 1)
                                {
                                    p = SQLAdapter.UpdateCommand.Parameters[i];
                                    if (p.SourceVersion == DataRowVersion.Original)
                                    {
                                        bool Exists = false;
                                        foreach (DataColumn Column in Table.PrimaryKey)
                                        {
                                            if (Column.ColumnName == p.SourceColumn)
                                            {
                                                Exists = true;
                                                break;
                                            }
                                        }
                                        if (Exists == false)
                                        {
                                            SQLAdapter.UpdateCommand.CommandText = SQLAdapter.UpdateCommand.CommandText.Replace(p.ParameterName + ",", "");
                                            SQLAdapter.UpdateCommand.CommandText = SQLAdapter.UpdateCommand.CommandText.Replace("," + p.ParameterName, "");
                                            SQLAdapter.UpdateCommand.Parameters.RemoveAt(i);
                                        }
                                    }
                                }
                                for (int i = (SQLAdapter.DeleteCommand.Parameters.Count - 1); i >= 0; i -= 1)
                                {
                                    p = SQLAdapter.DeleteCommand.Parameters[i];
                                    if (p.SourceVersion == DataRowVersion.Original)
                                    {
                                        bool Exists = false;
                                        foreach (DataColumn Column in Table.PrimaryKey)
                                        {
                                            if (Column.ColumnName == p.SourceColumn)
                                            {
                                                Exists = true;
                                                break;
                                            }
                                        }
                                        if (Exists == false)
                                        {
                                            SQLAdapter.DeleteCommand.CommandText = SQLAdapter.DeleteCommand.CommandText.Replace(p.ParameterName + ",", "");
                                            SQLAdapter.DeleteCommand.CommandText = SQLAdapter.DeleteCommand.CommandText.Replace("," + p.ParameterName, "");
                                            SQLAdapter.DeleteCommand.Parameters.RemoveAt(i);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (OleAdapter.UpdateCommand == null)
                    {
                        using (OleDbCommandBuilder cb = new OleDbCommandBuilder(OleAdapter))
                        {
                            cb.QuotePrefix = "[";
                            cb.QuoteSuffix = "]";
                            cb.SetAllValues = true;
                            CommitTransaction(true);
                            OleAdapter.InsertCommand = CloneOleCommand(cb.GetInsertCommand(true));
                            OleAdapter.InsertCommand.CommandTimeout = 600;
                            OleAdapter.UpdateCommand = CloneOleCommand(cb.GetUpdateCommand(true));
                            OleAdapter.UpdateCommand.CommandTimeout = 600;
                            OleAdapter.DeleteCommand = CloneOleCommand(cb.GetDeleteCommand(true));
                            OleAdapter.DeleteCommand.CommandTimeout = 600;
                        }
                    }
                }
                catch (System.InvalidOperationException)
                {
                    if (Attempts >= 10)
                        throw;
                    // could possibly get a schema changed exception if another thread has done a fill table that clears and redefines this table's constraints.
                    Thread.Sleep(1000);
                    // Other exception types skip this path and are rethrown at once.
                    Attempts += 1;
                    DoRetry = true;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            while (DoRetry == true);
        }

        #region Exception Handling
        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, ref bool RetryNeeded, DataTable Tbl, DateTime RetryEndTime)
        {
            bool PreparedRetry = false;
            string SQLState = "";
            int NativeError = 0;
            bool TransactionStarted = false;
            // This overload passes false for IgnorePrimaryKeyErrors and for TransactionStarted, so
            // it never rolls back a transaction or converts rows.
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, false, ref SQLState, ref NativeError, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <param name="PreparedRetry">Reset to false on entry.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, bool IgnorePrimaryKeyErrors, ref bool PreparedRetry)
        {
            bool TransactionStarted = false;
            // TransactionStarted is a local here. A transaction the caller began is not rolled
            // back through this overload.
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, IgnorePrimaryKeyErrors, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, bool IgnorePrimaryKeyErrors)
        {
            bool PreparedRetry = false;
            bool TransactionStarted = false;
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, IgnorePrimaryKeyErrors, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <param name="PreparedRetry">Reset to false on entry.</param>
        /// <param name="TransactionStarted">If true on entry and a database exception occurs, the transaction is rolled back and this is set to false.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, bool IgnorePrimaryKeyErrors, ref bool PreparedRetry, ref bool TransactionStarted)
        {
            string SQLState = "";
            int NativeError = 0;
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, IgnorePrimaryKeyErrors, ref SQLState, ref NativeError, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <param name="SQLState">Output the SQLState error code for SQL Server or Oracle or other database that emits SQLState error codes.</param>
        /// <param name="NativeError">Output the Native Error code for the underlying database, not meaningful for JET databases.</param>
        /// <param name="PreparedRetry">Reset to false on entry.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, bool IgnorePrimaryKeyErrors, ref string SQLState, ref int NativeError, ref bool PreparedRetry)
        {
            bool TransactionStarted = false;
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, IgnorePrimaryKeyErrors, ref SQLState, ref NativeError, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <param name="SQLState">Output the SQLState error code for SQL Server or Oracle or other database that emits SQLState error codes.</param>
        /// <param name="NativeError">Output the Native Error code for the underlying database, not meaningful for JET databases.</param>
        /// <returns>True if the exception was recognized as a data exception.</returns>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, bool IgnorePrimaryKeyErrors, ref string SQLState, ref int NativeError)
        {
            bool PreparedRetry = false;
            bool TransactionStarted = false;
            return HandleDataException(ex, Tbl, ref RetryNeeded, RetryEndTime, IgnorePrimaryKeyErrors, ref SQLState, ref NativeError, ref PreparedRetry, ref TransactionStarted);
        }

        /// <summary>
        /// Encapsulates the processing of database exceptions by taking appropriate action for the exception encountered.
        /// </summary>
        /// <param name="ex">The exception that caused the processing to be needed</param>
        /// <param name="Tbl">The table being updated at the time of the database exception</param>
        /// <param name="RetryNeeded">Set to true if processing was successful or otherwise should be tried again</param>
        /// <param name="RetryEndTime">If retry is needed, the time in UTC after which no retry will occur.</param>
        /// <param name="IgnorePrimaryKeyErrors">If true, will set row elements to modified and skip the row if the error is PRIMARY KEY, otherwise, error will proceed as normal.</param>
        /// <param name="SQLState">Output the SQLState error code for SQL Server or Oracle or other database that emits SQLState error codes.</param>
        /// <param name="NativeError">Output the Native Error code for the underlying database, not meaningful for JET databases.</param>
        /// <param name="PreparedRetry">Reset to false on entry.</param>
        /// <param name="TransactionStarted">If true on entry and a database exception occurs, the transaction is rolled back and this is set to false.</param>
        /// <returns>
        /// True if the exception was recognized as a data exception.
        /// Severe database errors are written to the event log and passed to the SevereDBErrorCallback.
        /// </returns>
        /// <exception cref="System.Data.DBConcurrencyException"></exception>
        /// <exception cref="Microsoft.Data.SqlClient.SqlException"></exception>
        /// <exception cref="System.Data.OleDb.OleDbException"></exception>
        public bool HandleDataException(Exception ex, DataTable Tbl, ref bool RetryNeeded, DateTime RetryEndTime, 
            bool IgnorePrimaryKeyErrors, ref string SQLState, ref int NativeError, ref bool PreparedRetry, ref bool TransactionStarted)
        {
            bool blnDataExceptionDetected = false;
            bool blnSevereError = false;
            string strMsg = "";

            int iStack = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.HandleDataException", MELRADEXBase.EnterExitTraceLevels.Method);
            // All outputs are reset first, so a caller sees no retry and empty codes unless a
            // branch below sets them.
            RetryNeeded = false;
            blnDataExceptionDetected = false;
            PreparedRetry = false;
            SQLState = "";
            NativeError = 0;
            // Exact type matches are used, so a subclass of these exceptions is not recognised and
            // the method returns false.
            if (ex.GetType() == typeof(DBConcurrencyException))
            {
                blnDataExceptionDetected = true;
                DBConcurrencyException ConcurrencyEx = (DBConcurrencyException)ex;
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DBConcurrencyException " + MELRADEXException.MELRADEX_ExceptionMessage(ConcurrencyEx), true);
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(DisplayErrorRows(Tbl));
                }
                // The row to delete is already gone from the database. It is dropped locally, and
                // the retry then writes the remaining changes.
                if (ConcurrencyEx.Row.RowState == DataRowState.Deleted)
                {
                    ConcurrencyEx.Row.AcceptChanges();
                    ConcurrencyEx.Row.ClearErrors();
                    try
                    {
                        Tbl.Rows.Remove(ConcurrencyEx.Row);
                    }
                    catch (Exception ex2)
                    {
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex2, "Failed to remove row from table. ");
                    }
                    // Past RetryEndTime this is false, and DataAdapterUpdate rethrows instead of
                    // retrying.
                    RetryNeeded = (DateTime.UtcNow < RetryEndTime);
                }
                else
                {
                    // Insert or Modified row failed, we have to reject the changes.
                    ConcurrencyEx.Row.RejectChanges();
                    // RetryNeeded stays false on this path, so the exception reaches the caller
                    // with the row's changes already rejected.
                    ConcurrencyEx.Row.ClearErrors();
                }
            }
            else if (ex.GetType() == typeof(SqlException))
            {
                blnDataExceptionDetected = true;
                SqlException SQLServerEx = (SqlException)ex;
                strMsg = DisplayDataException(SQLServerEx, ref SQLState, ref NativeError);
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive && Tbl != null)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(DisplayErrorRows(Tbl), true);
                }
                // The rollback comes before any reconnect below, because closing the connection
                // would end the transaction anyway.
                if (TransactionStarted)
                {
                    RollbackTransaction();
                    TransactionStarted = false;
                }

                // NOTE as per http://msdn.microsoft.com/en-us/library/cc645603.aspx
                // Severity levels from 0 through 10 indicate informational messages. Note that the database engine does not generate severity levels 1 through 10.
                // Severity levels from 11 through 16 indicate errors that can be corrected by the user.
                // Severity levels from 17 through 19 indicate software errors that cannot be corrected by the user. Check the SQL Server error log for details.
                // Severity levels from 20 through 25 indicate system problems.

                if (SQLServerEx.Class >= 20)
                {
                    // Don't want process to continue to potentially corrupt databases.
                    blnSevereError = true;
                }
                // Added rows whose error mentions PRIMARY KEY are switched to Modified, so the
                // retry sends an UPDATE instead of a second INSERT.
                if (IgnorePrimaryKeyErrors && (Tbl != null))
                {
                    DataRow[] Errors = Tbl.GetErrors();
                    bool ErrorCleared = false;
                    foreach (DataRow errRow in Errors)
                    {
                        if (errRow.RowState == DataRowState.Added & errRow.RowError.Contains("PRIMARY KEY"))
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Record altered from Add to Modified due to Primary Key error. ");
                            ErrorCleared = true;
                            errRow.ClearErrors();
                            errRow.SetModified();
                        }
                    }
                    // A retry is asked for only when at least one row was converted and the
                    // deadline has not passed.
                    if (ErrorCleared)
                        RetryNeeded = DateTime.UtcNow < RetryEndTime;
                }

                int NumericSQLState = 0;
                // Native error -2 is the SqlClient timeout. The connection is recycled and the
                // attempt repeated.
                if (NativeError == -2 && SQLServerEx.Class == 11)
                {
                    // Only at nesting level 0. Closing the connection inside an outer transaction
                    // would discard that transaction's work, so a nested caller gets no retry.
                    if (DateTime.UtcNow < RetryEndTime && TransactionNestingLevel == 0)
                    {
                        CloseDB();
                        // The random 0.5 to 4 second pause spreads reconnects from several clients
                        // that failed at the same moment.
                        MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(500, 4000);
                        OpenDatabase();
                        RetryNeeded = true;
                    }
                }
                else if (NativeError == 1205)
                {
                    // Error 1205 means this session was chosen as the deadlock victim. The
                    // connection stays usable, so it only waits 250 to 1000 ms and retries.
                    if (DateTime.UtcNow < RetryEndTime && TransactionNestingLevel == 0)
                    {
                        MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(250, 1000);
                        RetryNeeded = true;
                    }
                }
                else if (int.TryParse(SQLState, out NumericSQLState))
                {
                    // These codes reconnect at any nesting level, unlike the timeout and deadlock
                    // branches. A numeric code that isn't listed gets no retry.
                    switch (NumericSQLState)
                    {
                        case 3043:
                        case 3046:
                        case 3158:
                        case 3164:
                        case 3186:
                        case 3187:
                        case 3188:
                        case 3197:
                        case 3202:
                        case 3218:
                        case 3260:
                        case 3624:
                        case 3709:
                        case -2147217864:
                        case 1001:
                        case 51:
                        case 52:
                            CloseDB();
                            MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(500, 4000);
                            OpenDatabase();
                            RetryNeeded = (DateTime.UtcNow < RetryEndTime);
                            break;
                    }
                }
            }
            else if (ex.GetType() == typeof(OleDbException))
            {
                blnDataExceptionDetected = true;
                OleDbException JetEx = (OleDbException)ex;
                strMsg = DisplayDataException(JetEx, ref SQLState, ref NativeError);
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive && Tbl != null)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(DisplayErrorRows(Tbl), true);
                }
                if (TransactionStarted)
                {
                    RollbackTransaction();
                    TransactionStarted = false;
                }
                int NumericSQLState = 0;
                if (int.TryParse(SQLState, out NumericSQLState))
                {
                    switch (NumericSQLState)
                    {
                        // This code marks a severe error and doesn't retry.
                        case 3043:
                            blnSevereError = true;
                            break;
                        case 3052:
                        case 3045:
                        case 3046:
                        case 3158:
                        case 3164:
                        case 3186:
                        case 3187:
                        case 3188:
                        case 3197:
                        case 3202:
                        case 3218:
                        case 3260:
                        case 3624:
                        case 3709:
                        case -2147217864:
                        case 1001:
                        case 51:
                        case 52:
                            // For 3052, pending work is committed before the connection is closed.
                            if (NumericSQLState == 3052)
                            {
                                CommitTransaction(true);
                            }
                            CloseDB();
                            MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(500, 4000);
                            OpenDatabase();
                            RetryNeeded = (DateTime.UtcNow < RetryEndTime);
                            break;
                    }
                }
            }

            // A severe error does not cancel a retry chosen above. It only adds the event-log
            // entry and the callback.
            if (blnSevereError)
            {
                // 7038 is formatted with DatabasePath, and the exception text follows on a new
                // line.
                strMsg = string.Format(MELRADEXBaseSource.MELRADEX_Msg(7038), DatabasePath) + Environment.NewLine + strMsg;
                using (SPIBaseW cSPIW = new SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                    cSPIW.SPI_LogEvent(strMsg, EventLogEntryType.Error);
                // The event-log entry is written first, so it exists even if the callback throws.
                if (SevereDBErrorCallback != null)
                {
                    SevereDBErrorCallback.Invoke(strMsg);
                }
            }

            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iStack);
            return blnDataExceptionDetected;
        } 
        #endregion

        /// <summary>
        /// Enlists the open connection in the current ambient transaction.
        /// </summary>
        public void EnlistTransaction()
        {
            int iStack = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                iStack = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXAdoNet.EnlistTransaction");
                // Enlisting happens only on an open connection. A closed or missing connection is
                // left as it is.
                if (IsSqlServer)
                {
                    if (SQLDBConnection != null)
                    {
                        if (SQLDBConnection.State == ConnectionState.Open)
                        {
                            SQLDBConnection.EnlistTransaction(Transaction.Current);
                        }
                    }
                }
                else if (OleDBConnection != null)
                {
                    if (OleDBConnection.State == ConnectionState.Open)
                    {
                        OleDBConnection.EnlistTransaction(Transaction.Current);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller cannot tell whether
                // enlistment succeeded.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iStack);
                this.LockAdoNet.ReleaseMutex();
            }
        }

        /// <summary>
        /// Copies by column name. DestRow must have every column of SourceTable, or the indexer
        /// throws and the exception is rethrown after logging. Extra columns in DestRow keep their
        /// values.
        /// </summary>
        public static void CopyDataRow(DataTable SourceTable, DataRow SourceRow, DataRow DestRow)
        {
            try
            {
                foreach (DataColumn SourceCol in SourceTable.Columns)
                {
                    DestRow[SourceCol.ColumnName] = SourceRow[SourceCol];
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies all non-deleted rows of the source table into new rows of the destination table.
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <param name="DestTable"></param>
        public static void CopyDataTable(DataTable SourceTable, DataTable DestTable)
        {
            try
            {
                DataRow DestRow = null;
                foreach (DataRow SourceRow in SourceTable.Rows)
                {
                    // Reading the current values of a deleted row throws, so deleted rows are
                    // skipped. The copied rows enter DestTable in the Added state.
                    if (SourceRow.RowState != DataRowState.Deleted)
                    {
                        DestRow = DestTable.NewRow();
                        foreach (DataColumn SourceColumn in SourceTable.Columns)
                        {
                            DestRow[SourceColumn.ColumnName] = SourceRow[SourceColumn];
                        }
                        DestTable.Rows.Add(DestRow);
                    }
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
        }
        /// <summary>
        /// Subtracts a time delta from every DateTime value in the table, keeping unchanged rows unchanged.
        /// </summary>
        /// <param name="TimeDelta">Time to adjust.</param>
        /// <param name="Table">The datatable to adjust.</param>
        public static void AdjustTimeValues(TimeSpan TimeDelta, DataTable Table)
        {
            // A zero delta changes nothing and writes no log entry.
            if (TimeDelta == TimeSpan.Zero)
            {
                return;
            }

            int countDateTimeColumns = 0;

            foreach (DataRow Row in Table.Rows)
            {
                if (Row.RowState != DataRowState.Deleted)
                {
                    // The state is saved before the values change, so rows that had no pending
                    // changes can be restored to Unchanged afterwards.
                    DataRowState RowOriginalState = Row.RowState;
                    foreach (DataColumn Column in Table.Columns)
                    {
                        if (!Convert.IsDBNull(Row[Column.Ordinal]) && Column.DataType == typeof(DateTime))
                        {
                            // A positive delta moves values earlier. For example, a delta of 2
                            // hours turns 10:00 into 08:00, and a delta of -2 hours turns it into
                            // 12:00.
                            Row[Column] = Convert.ToDateTime(Row[Column]) - TimeDelta;
                            countDateTimeColumns += 1; // just used in the logging statement at this time...
                        }
                    }
                    // The shift alone doesn't make a previously unchanged row pending for the next
                    // update. Added and Modified rows keep their state and carry the shifted
                    // values.
                    if (Row.RowState == DataRowState.Modified & RowOriginalState == DataRowState.Unchanged)
                        Row.AcceptChanges();
                }
            }
            if (MELRADEXBaseSource.IsMELRADEXCommonInitialized && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("AdjustTimeValues altered {0} values for table={1}", countDateTimeColumns, Table.TableName));
            return;
        }

        /// <summary>
        /// Adjusts all possible time-based values in a dataset.
        /// </summary>
        /// <param name="TimeDelta">Time to adjust each value (scalar).</param>
        /// <param name="DataSet">The DataSet to adjust.</param>
        public static void AdjustTimeValues(TimeSpan TimeDelta, DataSet DataSet)
        {
            foreach (DataTable dt in DataSet.Tables)
                AdjustTimeValues(TimeDelta, dt);
        }

        /// <summary>
        /// Finds the offset of timestamps in a table by looking for a DateTime value within one day of the database zero date.
        /// </summary>
        /// <param name="Table">The table to examine.</param>
        /// <returns>Returns a timespan to add or subtract from offending records in the table.</returns>
        public static TimeSpan FindAdjustTime(DataTable Table)
        {
            TimeSpan mFoundOffset = default(TimeSpan);
            // The window is DBDateZero plus or minus one day. For example, a value of DBDateZero +
            // 3 hours gives an offset of 3 hours, and DBDateZero - 1 hour gives -1 hour.
            DateTime dCriticalTimeValue = MELRADEXBase.DBDateZero.AddDays(1.0d);
            DateTime dCriticalTimeFloor = MELRADEXBase.DBDateZero.AddDays(-1.0d);
            mFoundOffset = TimeSpan.Zero;
            foreach (DataRow Row in Table.Rows)
            {
                if (Row.RowState != DataRowState.Deleted)
                {
                    foreach (DataColumn Column in Table.Columns)
                    {
                        if (!Convert.IsDBNull(Row[Column.Ordinal]) && Column.DataType == typeof(DateTime))
                        {
                            DateTime dValue = Convert.ToDateTime(Row[Column]);
                            // A value exactly at DBDateZero is excluded, because it carries no
                            // offset.
                            if (dValue <= dCriticalTimeValue & dValue >= dCriticalTimeFloor & dValue != MELRADEXBase.DBDateZero)
                            {
                                mFoundOffset = dValue - MELRADEXBase.DBDateZero;
                                // This exits only this row's column loop. A later row with a
                                // matching value replaces the offset, so the last such row
                                // decides.
                                break;
                            }
                        }
                    }
                }
            }
            if (MELRADEXBaseSource.IsMELRADEXCommonInitialized && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive && mFoundOffset != TimeSpan.Zero)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("FindAdjustTime computed as {0} minutes from table={1}", mFoundOffset.TotalMinutes, Table.TableName));
            return mFoundOffset;
        }
        /// <inheritdoc cref="MELRADEXAdoNet.FindAdjustTime(DataTable)">
        /// </inheritdoc>
        public static TimeSpan FindAdjustTime(DataSet DataSet)
        {
            TimeSpan mFoundOffset = default(TimeSpan);
            foreach (DataTable pTable in DataSet.Tables)
            {
                // Tables are scanned in collection order, and the first non-zero offset wins. The
                // result is zero if no table has a value in the window.
                mFoundOffset = FindAdjustTime(pTable);
                if (mFoundOffset != TimeSpan.Zero)
                    break;
            }
            return mFoundOffset;
        }

        /// <summary>
        /// Sets the kind of every DateTime value in the dataset to Unspecified.
        /// </summary>
        /// <param name="DataSet">The DataSet to adjust.</param>
        public static void ForceAllUTCTimes(DataSet DataSet)
        {
            foreach (DataTable pTable in DataSet.Tables)
                ForceAllUTCTimes(pTable);
        }
        /// <summary>
        /// Sets the kind of every DateTime value in the table to Unspecified.
        /// </summary>
        /// <param name="Table">The table to adjust.</param>
        public static void ForceAllUTCTimes(DataTable Table)
        {
            int countDateTimeColumns = 0;
         
            foreach (DataRow Row in Table.Rows)
            {
                if (Row.RowState != DataRowState.Deleted)
                {
                    DataRowState RowOriginalState = Row.RowState;
                    foreach (DataColumn Column in Table.Columns)
                    {
                        if (!Convert.IsDBNull(Row[Column.Ordinal]) && Column.DataType == typeof(DateTime))
                        {
                            // Only the Kind changes. The date and ticks stay the same.
                            Row[Column] = DateTime.SpecifyKind(Convert.ToDateTime(Row[Column]), DateTimeKind.Unspecified);
                            countDateTimeColumns += 1; // just used in the logging statement at this time...
                        }
                    }
                    // A previously unchanged row is accepted again, so the Kind change isn't
                    // treated as a pending edit.
                    if (Row.RowState == DataRowState.Modified & RowOriginalState == DataRowState.Unchanged)
                        Row.AcceptChanges();
                }
            }
            if (MELRADEXBaseSource.IsMELRADEXCommonInitialized && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("AdjustTimeValues altered {0} values for table={1}", countDateTimeColumns, Table.TableName));
        }
        /// <summary>
        /// Replaces the "User ID=" segment and the one after it with a marker. For example,
        /// "Server=x;User ID=u;Password=p;Database=d" becomes "Server=x;(SQL
        /// credentials);Database=d". A string without "User ID=" is returned as given.
        /// </summary>
        private string DisplayableConnectionString(string ConnectionString)
        {
            string pRetVal = null;
            int iPos = ConnectionString.IndexOf("User ID=");
            if (iPos < 0)
                return ConnectionString;
            else if (iPos > 0)
                pRetVal = ConnectionString.Substring(0, iPos);
            else
                pRetVal = "";

            pRetVal = pRetVal + "(SQL credentials);";

            // IndexOf returns -1 when no semicolon follows. The result then ends at the marker,
            // and nothing after "User ID=" is kept.
            iPos = ConnectionString.IndexOf(";", iPos);
            if (iPos > 0)
            {
                iPos += 1;
                if (iPos >= ConnectionString.Length)
                    return pRetVal;

                // When only one more semicolon-free segment follows, it is dropped along with the
                // rest, because no second semicolon is found.
                iPos = ConnectionString.IndexOf(";", iPos);
                if (iPos > 0)
                {
                    iPos += 1;
                    if (iPos >= ConnectionString.Length)
                        return pRetVal;
                    pRetVal = pRetVal + ConnectionString.Substring(iPos);
                }
            }

            return pRetVal;
        }
    }
}
