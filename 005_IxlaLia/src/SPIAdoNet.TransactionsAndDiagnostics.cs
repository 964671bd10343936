using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.SqlClient;
using System.Threading;
using System.Transactions;
using LandaRia;
using IsolationLevel = System.Transactions.IsolationLevel;

namespace IxlaLia;

// -----------------------------------------------------------------------
//                  ADO.Net Class Object for Database Access
// -----------------------------------------------------------------------
public partial class SPIAdoNet : IDisposable
{
    /// <summary>
    /// Start a new Transaction object, this starts a new TransactionScope object for SQL Server 2005.
    /// If SQL Server 2000 or Jet database, it starts a new SqlTransaction or OleDbTransaction object, and it is based
    /// upon the nesting of successive BeginTransaction calls. That is, the first BeginTransaction
    /// starts a transaction, while the subsequent ones do not. The first time that CommitTransaction
    /// and RollbackTransaction are called, that is when the transaction actually commits or rollbacks.
    /// </summary>
    public void BeginTransaction(IsolationLevel IsolationLevel = IsolationLevel.Unspecified, int TimeOut = -1)
    {
        int ProcIndex = 0;
        try
        {
            // LockAdoNet is taken here and released by CommitTransaction or
            // RollbackTransaction, so the lock is held for the whole transaction. As a Mutex it
            // can be re-entered by the owning thread. Each BeginTransaction therefore needs
            // exactly one matching Commit or Rollback on the same thread before other threads can
            // get in.
            LockAdoNet.WaitOne(); // Ensure we block other Threads.
            ProcIndex = MELRADEXBaseSource.cMELRADEX!.MELRADEXEnter("MELRADEXAdoNet.BeginTransaction");

            // m_TransNestIndex is -1 when no transaction is open, so the outermost
            // BeginTransaction makes it 0. TransactionNestingLevel reports this value plus one.
            m_TransNestIndex++;
            // Recorded on every call. CommitTransaction and RollbackTransaction act only for this
            // thread and return at once for any other.
            m_TransactionThreadId = Thread.CurrentThread.ManagedThreadId;
            if (IsSqlServer2005 == false)
                m_UseTransactionScope = false;
            if (m_UseTransactionScope == true)
            {
                // Open a new transaction using the TransactionScope object for SQL Server 2005
                var ScopePushed = false;
                try
                {
                    var TransOpts = new TransactionOptions();
                    // TimeOut is in seconds. For example, TimeOut=45 gives 45 s, while 0 or the
                    // default -1 gives 120 s.
                    if (TimeOut <= 0)
                        TransOpts.Timeout = TimeSpan.FromSeconds(120);
                    else
                        TransOpts.Timeout = TimeSpan.FromSeconds(TimeOut);
                    // Debug mode overrides any requested timeout with 30 minutes, so stepping
                    // through code does not abort the scope.
                    if (MELRADEXBaseSource.cMELRADEX!.DebugMode == true)
                        TransOpts.Timeout = TimeSpan.FromMinutes(30);
                    TransOpts.IsolationLevel = IsolationLevel;
                    // Unspecified is not passed through as is; it becomes RepeatableRead.
                    if (IsolationLevel == IsolationLevel.Unspecified)
                        TransOpts.IsolationLevel = IsolationLevel.RepeatableRead;
                    // With TransactionScopeOption.Required, a nested scope joins the ambient
                    // transaction. Only the outermost scope's Dispose after Complete actually
                    // commits.
                    m_TransactionScope.Push(new TransactionScope(TransactionScopeOption.Required, TransOpts));
                    ScopePushed = true;
                    EnlistTransaction();
                    OpenDatabase();

                    // Commentary: The Opening of the DB Connection above IS NECESSARY. The TransactionScope
                    // object sets "Transaction Local" to TRUE in the connection string being executed. As
                    // well, "Enlist Value" is not in the scope connection, only in the Create Connection
                    // connection string. The two connection strings are different. Thus in the previous
                    // call to OpenDatabase, the underlying connection is closed because the Transaction
                    // scope caused the connection to not be closed. Then if OpenDatabase is done above,
                    // it sees the connection is open and so that connection can be used to perform the
                    // transacted SQL commands.
                }
                catch (Exception ex1)
                {
                    // If an exception occurs here, do not use a TransactionScope.
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex1, "Aborting use of TransactionScope. ");
                    if (ScopePushed)
                        m_TransactionScope.Pop().Dispose();
                    // Once cleared, this flag stays false for later calls, and this call falls
                    // through to the SqlTransaction/OleDbTransaction path below. m_TransNestIndex
                    // has already been incremented and is used as is.
                    m_UseTransactionScope = false;
                }
                if (m_UseTransactionScope == true)
                {
                    // The TransactionScope object handles nesting itself, thus the below code
                    // is not required to perform nesting.
                    if (m_TransNestIndex == 0)
                        m_TransStartTime = DateTime.UtcNow;
                    // Returns early so the SqlTransaction/OleDbTransaction code and the start time
                    // set further down are skipped; the scope branch sets its own start time just
                    // above.
                    return;
                } // If a TransactionScope was successfully opened
            } // If this is SQL Server 2005

            // Otherwise, the database is SQL Server 2000 or Jet
            if (m_SQLServer == true)
            {
                // SQL Server, using OpenDatabase ensures that the SQLDBConnection is open.
                OpenDatabase();
                // m_SQLTransaction is kept so that its index equals the nest index. Entry 0 is the
                // real transaction, and every deeper entry is the same object.
                if (m_SQLTransaction.Count == 0)
                {
                    // First SQLTransaction object for the table for this thread
                    m_SQLTransaction.Add(SQLDBConnection!.BeginTransaction("Trans" + m_TransNestIndex.ToString()));
                }
                else
                {
                    // Subsequent SQLTransaction objects for the connection.
                    // That is because a single trans simulates all other transactions
                    // in the same thread.
                    m_SQLTransaction.Add(m_SQLTransaction[0]);
                    // Each nested level sets a savepoint named after its index; the third
                    // BeginTransaction, for example, creates "Trans2". RollbackTransaction rolls
                    // back to that name.
                    m_SQLTransaction[0]!.Save("Trans" + m_TransNestIndex.ToString());
                }
            }
            else
            {
                // Jet database, OleDBConnection is normally always open.
                if (m_TransNestIndex == 0)
                {
                    // Must allocate the Transaction object for the first levels database update only.
                    m_OLETransaction.Push(OleDBConnection!.BeginTransaction());
                }
                else
                {
                    // Deeper Jet levels start a nested transaction on the innermost one, so the
                    // stack depth equals the nesting level.
                    m_OLETransaction.Push(m_OLETransaction.Peek().Begin());
                }
            }
            if (m_TransNestIndex == 0)
                m_TransStartTime = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // Undoes the increment and the lock taken above. If it drops back to -1, the thread id
            // is cleared so TransactionActive reports false.
            m_TransNestIndex--;
            if (m_TransNestIndex < 0)
                m_TransactionThreadId = 0;
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            LockAdoNet.ReleaseMutex();
            throw;
        }
        finally
        {
            // Runs on success and on failure, so the log always shows the level after the call.
            if (MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.LogIsActive == true)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("New transaction nesting level=" + TransactionNestingLevel, true, true);
            MELRADEXBaseSource.cMELRADEX!.MELRADEXExit(ProcIndex);
        }
    }

    /// <summary>
    /// If the intended nest level is 0, the Commit is performed. Else nothing is done.
    /// Since the DB is updated during each Insert/Delete/Update, the Commit has no effect during nested calls.
    /// If the optional CommitAll parameter is True, then all levels are committed, regardless of the nesting level.
    /// </summary>
    public void CommitTransaction(bool CommitAll = false)
    {
        // Only the top level thread can Commit or Rollback, else it is ignored.
        if (m_TransactionThreadId != Thread.CurrentThread.ManagedThreadId)
            return;
        int ProcIndex = 0;
        var StartIndex = m_TransNestIndex;
        try
        {
            ProcIndex = MELRADEXBaseSource.cMELRADEX!.MELRADEXEnter("MELRADEXAdoNet.CommitTransaction");

            if (IsSqlServer2005 == false)
                m_UseTransactionScope = false;
            // Without CommitAll, one pass closes one level. With CommitAll at nesting level 3, for
            // example, three passes run until m_TransNestIndex reaches -1.
            do
            {
                // Returning here still runs the finally block, which logs and releases LockAdoNet.
                if (m_TransNestIndex < 0)
                    return; // Should not occur!
                if (m_UseTransactionScope == true)
                {
                    // Complete the TransactionScope object. Locks will be released at the completion
                    // of the outermost transaction scope object. That occurs for us when the last
                    // nested Commit call is executed. The Dispose call should not be necessary, but
                    // is done to ensure the object is fully released in case there is an exception
                    // in the application before the Finalizer is executed.
                    var TransScope = m_TransactionScope.Peek();
                    // Complete only votes to commit. Disposing the outermost scope after Complete
                    // is what commits, and disposing any scope without Complete aborts the whole
                    // transaction.
                    TransScope.Complete();
                    TransScope.Dispose();
                    m_TransactionScope.Pop();
                    m_TransNestIndex -= 1;
                }
                else
                {
                    if (m_SQLServer == true)
                    {
                        // SQLServer
                        if (m_TransNestIndex == 0)
                        {
                            // Only the outermost level commits the database transaction. Inner
                            // levels just drop their shared reference, and their work stays part
                            // of the outer transaction.
                            m_SQLTransaction[0]!.Commit();
                            m_SQLTransaction[m_TransNestIndex]!.Dispose();
                        }
                        // Removing at the nest index keeps the list count equal to the nesting
                        // level, which BeginTransaction relies on when it checks Count == 0.
                        m_SQLTransaction[m_TransNestIndex] = null;
                        m_SQLTransaction.RemoveAt(m_TransNestIndex);
                        m_TransNestIndex -= 1;
                    }
                    else
                    {
                        // Jet/OLEDB
                        var TransCmd = m_OLETransaction.Pop();
                        // Inner Jet levels are disposed without a Commit call here; Commit is
                        // issued only at level 0.
                        if (m_TransNestIndex == 0)
                            TransCmd.Commit();
                        TransCmd.Dispose();
                        TransCmd = null!; 
                        m_TransNestIndex -= 1;
                    }
                }
            } while (m_TransNestIndex >= 0 & CommitAll);
            // The start time is reset only when every level has been closed.
            if (m_TransNestIndex < 0)
                m_TransStartTime = MELRADEXBase.DateZero;
        }
        catch (Exception ex)
        {
            // The TransactionScope object must be gotten rid off in an Exception
            if (m_UseTransactionScope == true)
            {
                // On an exception, ensure the transaction scope is rolled back. The only valid
                // return is SQL Deadlock or shutdown of the machine which has done a commit on
                // the other side of the deadlock. This application cannot recover from any other
                // type of failure.
                try
                {
                    // The scope is disposed without Complete, so the transaction is rolled back
                    // instead of committed.
                    m_TransactionScope.Pop().Dispose();
                }
                catch (Exception ex1)
                {
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex1);
                }
            }
            // One level is always dropped, even if the commit failed partway, so the nesting count
            // keeps moving toward -1.
            m_TransNestIndex -= 1; // Attempt recover in any case.
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            if (MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.LogIsActive == true)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("New transaction nesting level=" + TransactionNestingLevel, true, true);
            // Free the blank Thread
            if (m_TransNestIndex < 0)
                m_TransactionThreadId = 0;
            MELRADEXBaseSource.cMELRADEX!.MELRADEXExit(ProcIndex);
            LockAdoNet.ReleaseMutex();
            for (var Level = Math.Max(m_TransNestIndex, -1) + 1; Level < StartIndex; Level++)
                LockAdoNet.ReleaseMutex();
        }
    }

    /// <summary>
    /// This function rolls back the innermost transaction. The function does not throw exceptions
    /// and anticipates occasions when there is no transaction to be rolled back. In the case of no
    /// transaction, it does nothing. If the optional RollbackAll parameter is set True, all transactions
    /// will be rolled back.
    /// </summary>
    public void RollbackTransaction(bool RollbackAll = false)
    {
        // Only the top level thread can Commit or Rollback else it is ignored.
        if (m_TransactionThreadId != Thread.CurrentThread.ManagedThreadId)
            return;
        int ProcIndex = 0;
        var StartIndex = m_TransNestIndex;
        try
        {
            ProcIndex = MELRADEXBaseSource.cMELRADEX!.MELRADEXEnter("MELRADEXAdoNet.RollbackTransaction");

            if (IsSqlServer2005 == false)
                m_UseTransactionScope = false;
            do
            {
                // With RollbackAll the loop repeats until m_TransNestIndex is -1; otherwise only
                // the innermost level is undone.
                if (m_TransNestIndex < 0)
                    return; // Nothing to do
                if (m_UseTransactionScope == true)
                {
                    m_TransNestIndex -= 1;
                    try
                    {
                        // Disposing a scope without Complete aborts the ambient transaction for
                        // every level, not just this one.
                        m_TransactionScope.Pop().Dispose();
                    }
                    catch (Exception ex)
                    {
                        // Scope disposal errors are recorded but not rethrown, in keeping with
                        // RollbackTransaction not throwing.
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                    }
                }
                else
                {
                    // Standard Database Transaction roll back on nested Tables
                    if (m_SQLServer == true)
                    {
                        // SQLServer
                        m_SQLTransaction[m_TransNestIndex]!.Rollback("Trans" + m_TransNestIndex.ToString());
                        // The named Rollback above returns to savepoint "TransN" for inner levels,
                        // and uses the transaction's own name at level 0. Only level 0 disposes,
                        // because all deeper entries share that same object.
                        if (m_TransNestIndex == 0)
                            m_SQLTransaction[m_TransNestIndex]!.Dispose();
                        m_SQLTransaction[m_TransNestIndex] = null;
                        m_SQLTransaction.RemoveAt(m_TransNestIndex);
                        m_TransNestIndex -= 1;
                    }
                    else
                    {
                        // Jet
                        m_TransNestIndex -= 1;
                        // The index is decremented before the pop here, unlike the SQL Server
                        // branch; the end result is the same one level removed.
                        var TransCmd = m_OLETransaction.Pop();
                        TransCmd.Rollback();
                        TransCmd.Dispose();
                    }
                }
            } while (m_TransNestIndex >= 0 & RollbackAll);
            if (m_TransNestIndex < 0)
                m_TransStartTime = MELRADEXBase.DateZero;
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            // The TransactionScope object must be gotten rid off in an Exception
            if (m_TransNestIndex >= 0 && m_UseTransactionScope == true)
            {
                // On an exception, ensure the transaction scope is rolled back.
                // The only valid return is SQL Deadlock or shutdown of the machine which has done a commit
                // other side of the deadlock. This application cannot recover from any other
                // type of failure.
                try
                {
                    m_TransactionScope.Pop().Dispose();
                }
                catch (Exception e1)
                {
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(e1);
                }
            } // When exception occurs
            // The exception is recorded but not rethrown, so callers of RollbackTransaction never
            // see it.
            m_TransNestIndex -= 1;
            if (m_UseTransactionScope == false && m_SQLServer == true)
                while (m_SQLTransaction.Count > Math.Max(m_TransNestIndex + 1, 0))
                    m_SQLTransaction.RemoveAt(m_SQLTransaction.Count - 1);
        }
        finally
        {
            // Log the transaction nesting level
            if (MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.LogIsActive == true)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("New transaction nesting level=" + TransactionNestingLevel, true, true);
            if (m_TransNestIndex < 0)
                m_TransactionThreadId = 0;
            MELRADEXBaseSource.cMELRADEX!.MELRADEXExit(ProcIndex);
            LockAdoNet.ReleaseMutex();
            for (var Level = Math.Max(m_TransNestIndex, -1) + 1; Level < StartIndex; Level++)
                LockAdoNet.ReleaseMutex();
        }
    }

    /// <summary>
    /// Returns True if there is a transaction pending.
    /// </summary>
    public bool TransactionActive
    {
        get
        {
            // This getter also clears m_UseTransactionScope as a side effect when the server is
            // not SQL Server 2005.
            if (IsSqlServer2005 == false)
                m_UseTransactionScope = false;
            // Only the owning thread id is checked, so another thread sees false even while a
            // transaction is open.
            return m_TransactionThreadId == Thread.CurrentThread.ManagedThreadId;
        }
    }

    /// <summary>
    /// Returns the nest level of the transaction, which allows nested calls to BeginTransaction
    /// For SQL Server 2000 and Jet, the way it works is the current transaction/connection is
    /// duplicated. Youll be using more than one connection thus you'll fail on locking errors.
    /// </summary>
    public int TransactionNestingLevel
    {
        // Returns 0 when no transaction is open, because m_TransNestIndex is then -1.
        get { return m_TransNestIndex + 1; }
    }

    // -----------------------------------------------------------------------
    //       Within these classes whenever an exception is thrown,
    //             no public interfaces can be called.
    //          All exceptions are assumed to be non recoverable.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Required by the IDisposable interface
    /// </summary>
    public void Dispose()
    {
        // Do not change the below call to Dispose(true), that can cause endless looping.
        Dispose(false);
        // The finalizer is suppressed because the full cleanup has already run in Dispose(false).
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes of this class, can be called bot from the class directly and the finalize method.
    /// </summary>
    /// <param name="FromFinalize"></param>
    protected virtual void Dispose(bool FromFinalize)
    {
        // When invoked from the FInalize, it means the dispose call was missed, i.e. the ADO.Net
        // objects were not cleaned up.
        int ProcIndex = 0;
        try
        {
            // Called from a finalizer, this only logs. The connection and command objects are
            // released only on the explicit Dispose path.
            if (FromFinalize == true)
                MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.InsertMsg("MELRADEXAdoNet.Finalize called");
            else
            {
                ProcIndex = MELRADEXBaseSource.cMELRADEX!.MELRADEXEnter("MELRADEXAdoNet.Dispose");

                // Clear out all the database command objects
                ClearPreparedCmds();

                // Dispose of the database objects.
                CloseDB(true);
                if (SQLDBConnection != null)
                {
                    SQLDBConnection.Dispose();
                    SQLDBConnection = null!;
                }
                if (OleDBConnection != null)
                {
                    OleDBConnection.Dispose();
                    OleDBConnection = null!;
                }
                // The open counters are logged once, at disposal.
                MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.InsertMsg("ADO.Net Database opens=" + DBOpenCount);
                MELRADEXBaseSource.cMELRADEX!.cMELRADEXLog!.InsertMsg("ADO.Net Database open failures=" + DBOpenFails);
                MELRADEXBaseSource.cMELRADEX!.MELRADEXExit(ProcIndex);
            }
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
        }
    }

    /// <summary>
    /// This function disposes of all the prepared commands, which are typically only used for
    /// guid and so forth as error and timestamps and brought up to date. Since the database
    /// can be shutdown and restarted, these prepared commands are similarly closed and disposed
    /// of too.
    /// </summary>
    private void ClearPreparedCmds()
    {
        try
        {
            LockAdoNet.WaitOne(); // Ensure we block other Threads.
            // Each command is disposed and then set to null, so a second call skips whatever is
            // already cleared.
            if (m_CmdSQLGetInt != null)
            {
                m_CmdSQLGetInt.Dispose();
                m_CmdSQLGetInt = null;
            }
            if (m_CmdOleGetInt != null)
            {
                m_CmdOleGetInt.Dispose();
                m_CmdOleGetInt = null;
            }
            if (m_CmdSQLGetDate != null)
            {
                m_CmdSQLGetDate.Dispose();
                m_CmdSQLGetDate = null;
            }
            if (m_CmdOleGetDate != null)
            {
                m_CmdOleGetDate.Dispose();
                m_CmdOleGetDate = null;
            }
            if (m_CmdSQLGetDec != null)
            {
                m_CmdSQLGetDec.Dispose();
                m_CmdSQLGetDec = null;
            }
            if (m_CmdOleGetDec != null)
            {
                m_CmdOleGetDec.Dispose();
                m_CmdOleGetDec = null;
            }
            if (m_CmdSQLGetString != null)
            {
                m_CmdSQLGetString.Dispose();
                m_CmdSQLGetString = null;
            }
            if (m_CmdOleGetString != null)
            {
                m_CmdOleGetString.Dispose();
                m_CmdOleGetString = null;
            }
            if (m_CmdSQLUpdateCtl != null)
            {
                m_CmdSQLUpdateCtl.Dispose();
                m_CmdSQLUpdateCtl = null;
            }
            if (m_CmdOleUpdateCtl != null)
            {
                m_CmdOleUpdateCtl.Dispose();
                m_CmdOleUpdateCtl = null;
            }
            if (m_CmdSQLIncrCtl != null)
            {
                m_CmdSQLIncrCtl.Dispose();
                m_CmdSQLIncrCtl = null;
            }
            if (m_CmdOleIncrCtl != null)
            {
                m_CmdOleIncrCtl.Dispose();
                m_CmdOleIncrCtl = null;
            }
            if (m_CmdSQLIncrDecCtl!= null)
            {
                m_CmdSQLIncrDecCtl.Dispose();
                m_CmdSQLIncrDecCtl = null;
            }
            if (m_CmdOleIncrDecCtl != null)
            {
                m_CmdOleIncrDecCtl.Dispose();
                m_CmdOleIncrDecCtl = null;
            }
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

    /// <summary>
    /// This function replaces the named parameters in the SQL Command with unnamed ones for the
    /// Oleb Database Command. This is a bit of a hack, it should be called SQLCmdToOleCmd.
    /// </summary>
    public void OleCmdFromSQLCmd(ref OleDbCommand OleCommand, SqlCommand SQLCommand)
    {
        try
        {
            LockAdoNet.WaitOne(); // Ensure we block other Threads.
            // Passed by ref so a caller holding null gets the newly created command back.
            if (OleCommand == null)
                OleCommand = new OleDbCommand();
            // The connection is always replaced with OleDBConnection, whatever the command had
            // before.
            OleCommand.Connection = OleDBConnection;
            OleCommand.CommandTimeout = SQLCommand.CommandTimeout;
            var Loc = 0;
            var Ptr = 0;
            var MatchAny = new char[] { ' ', ',', '.', ':', '(', ')', '[', ']' };
            var OleCmd = new StringBuilder();
            // The parameters are cleared so that converting into an existing command does not keep
            // parameters from an earlier conversion.
            OleCommand.Parameters.Clear();

            // CRLF becomes a space so that a line break after a parameter name ends the name.
            var SQLCmd = SQLCommand.CommandText.Replace("\r\n", " ");
            // For example, "UPDATE T SET A=@a WHERE K=@k" becomes "UPDATE T SET A=? WHERE K=?",
            // with OLE DB parameters added as @a, then @k. OLE DB binds "?" markers by position,
            // so the order of appearance is what counts.
            while (Ptr < (SQLCmd ?? "").Length)
            {
                Loc = SQLCmd.IndexOf('@', Ptr);
                if (Loc < 0)
                {
                    // No more parameters, just copy as-is the end of the command
                    OleCmd.Append(SQLCmd.Substring(Ptr));
                    break;
                }
                else
                {
                    if (Loc > Ptr)
                    {
                        // Copy the part of the SQLCmd up to the parameter name
                        OleCmd.Append(SQLCmd.Substring(Ptr, Loc - Ptr));
                        // Ptr now points just past '@', at the first character of the name.
                        Ptr = Loc + 1;
                    }

                    // Add in the unnamed SQLParameter for the Command
                    OleCmd.Append('?');

                    // Find the location of any terminator for the parameter name
                    Loc = SQLCmd.IndexOfAny(MatchAny, Ptr);
                    // A parameter name ends only at one of the characters in MatchAny or at the
                    // end of the text.
                    if (Loc < 0)
                    {
                        // to the end of the SQL command
                        Loc = (SQLCmd ?? "").Length;
                    }

                    // Add the Command parameters in the order we encounter them, including the leading @ sign.
                    AddOleParameter(SQLCmd.Substring(Ptr - 1, Loc - Ptr + 1), SQLCommand.Parameters, OleCommand.Parameters);

                    // Advance to after the parameter name
                    Ptr = Loc;
                }
            }

            // Update the CommandText, CommandType and Parameters
            OleCommand.CommandText = OleCmd.ToString();
            // Jet requires "DELETE * FROM". For example, "delete from T where K=?" becomes "DELETE
            // * FROM T where K=?". The check ignores case and covers exactly the first 12
            // characters.
            if ((MELRADEXBase.Left(OleCommand.CommandText, 12) ?? "").ToUpper() == "DELETE FROM ")
                OleCommand.CommandText = "DELETE * FROM " + MELRADEXBase.Mid(OleCommand.CommandText, 13);

            // Select what type of command action, remember for OleCommand
            // There is no Not FOund in the switch below, since the default value of CommandType is text and
            // nested commands in that value are not transmitted to the database.
            switch (SQLCommand.CommandType)
            {
                // There is no default case, so any other value leaves OleCommand.CommandType
                // unchanged.
                case CommandType.Text:
                    OleCommand.CommandType = CommandType.Text;
                    break;
                case CommandType.StoredProcedure:
                    OleCommand.CommandType = CommandType.StoredProcedure;
                    break;
                case CommandType.TableDirect:
                    OleCommand.CommandType = CommandType.TableDirect;
                    break;
            }
            OleCommand.UpdatedRowSource = SQLCommand.UpdatedRowSource;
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

    private void AddOleParameter(string SQLParamName, SqlParameterCollection SQLParams, OleDbParameterCollection OleParams)
    {
        // Add a duplicate of SQLParam to OleCommand parameters
        var SqlParam = SQLParams[SQLParamName];
        // An unknown name leads to the exception below, formatted with message 2934 and the name.
        if (SqlParam != null)
        {
            // Must add a new param to the OleDB param list
            var OleParam = new OleDbParameter();
            // DateTime is mapped to OleDbType.Date directly instead of through DbType.
            if (SqlParam.DbType == DbType.DateTime)
            {
                // Just to keep track of the difference in the two Timestamp objects
                OleParam.OleDbType = OleDbType.Date;
            }
            else
            {
                OleParam.DbType = SqlParam.DbType;
            }
            OleParam.Direction = SqlParam.Direction;
            OleParam.IsNullable = SqlParam.IsNullable;
            // The position is appended, e.g. "@a-1", "@a-2", so a name that repeats in the text
            // still gives unique OLE DB parameter names.
            OleParam.ParameterName = SqlParam.ParameterName + "-" + (OleParams.Count + 1); // Otherwise we have at least two @null params
            OleParam.Precision = (byte)SqlParam.Precision;
            OleParam.Scale = (byte)SqlParam.Scale;
            OleParam.Size = SqlParam.Size;
            OleParam.SourceColumn = SqlParam.SourceColumn;
            OleParam.SourceColumnNullMapping = SqlParam.SourceColumnNullMapping;
            OleParam.SourceVersion = SqlParam.SourceVersion;
            OleParam.Value = SqlParam.Value;
            OleParams.Add(OleParam);
        }
        else
        {
            throw new Exception(string.Format(MELRADEXBaseSource.MELRADEX_Msg(2934), SQLParamName));
        }
    }

    /// <summary>
    /// Logs through the global MELRADEXBaseSource.cMELRADEX instance.
    /// </summary>
    public void VerifyRowChanged(DataTable ModTable, DataRow ModDataRow)
    {
        VerifyRowChanged(MELRADEXBaseSource.cMELRADEX, ModTable, ModDataRow);
    }

    /// <summary>
    /// clsMELRADEX is used only for logging; when it is null, the row is still reset but nothing is
    /// logged.
    /// </summary>
    public static void VerifyRowChanged(MELRADEXBase? clsMELRADEX, DataTable? ModTable, DataRow? ModDataRow)
    {
        // If a Table.AcceptChange is performed, it unconditionally marks all rows as changed. The only
        // way to reset those rows is to compare each and every change in the row. That is, if the row
        // values are different from the original row values, then the rows are in fact modified. Otherwise
        // no database updates should be done. This routine does the comparison.
        if (ModTable == null)
            throw new InvalidOperationException("VerifyRowChanged: DataTable is Nothing");
        if (ModDataRow == null)
            throw new InvalidOperationException("VerifyRowChanged: DataRow is Nothing");
        try
        {
            // Only valid for Modified or Detached rows.
            if ((ModDataRow.RowState != DataRowState.Modified & ModDataRow.RowState != DataRowState.Detached) || ModDataRow.HasVersion(DataRowVersion.Original) == false)
                return;

            // For each column in the table, compare them with the original values.
            foreach (DataColumn Col in ModTable.Columns)
            {
                // Null on one side only counts as a change. The method returns at once and the row
                // stays Modified.
                if (ModDataRow.IsNull(Col, DataRowVersion.Current) != ModDataRow.IsNull(Col, DataRowVersion.Original))
                    return;

                // Both Current and Original are either both DBNull or both know
                if (ModDataRow.IsNull(Col, DataRowVersion.Current) == false)
                {
                    // Neither is a DBNull, both are known, need to convert to the type for appropriate comparison
                    if (Col.DataType == typeof(int))
                    {
                        // At the first column whose values differ, the method returns and leaves
                        // the row state as it is. Only a row with every column equal reaches
                        // AcceptChanges.
                        if (Convert.ToInt32(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToInt32(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(string))
                    {
                        // Strings must be converted to Objects
                        if (MELRADEXBase.DisplayObject(ModDataRow[Col, DataRowVersion.Current]) == MELRADEXBase.DisplayObject(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(short))
                    {
                        if (Convert.ToInt16(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToInt16(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(byte))
                    {
                        if (Convert.ToByte(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToByte(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(decimal))
                    {
                        if (Convert.ToDecimal(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToDecimal(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(bool))
                    {
                        if (Convert.ToBoolean(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToBoolean(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(double))
                    {
                        if (Convert.ToDouble(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToDouble(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(DateTime))
                    {
                        // DateTime equality compares ticks only, so two values that differ only in
                        // Kind count as equal.
                        if (Convert.ToDateTime(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToDateTime(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(float))
                    {
                        if (Convert.ToSingle(ModDataRow[Col, DataRowVersion.Current]) == Convert.ToSingle(ModDataRow[Col, DataRowVersion.Original]))
                            continue;
                        else
                            return;
                    }
                    else if (Col.DataType == typeof(Guid))
                    {
                        // Both sides are known to be non-null here, so the Guid unboxing casts do
                        // not see DBNull.
                        if ((Guid)ModDataRow[Col, DataRowVersion.Current] == (Guid)ModDataRow[Col, DataRowVersion.Original])
                            continue;
                        else
                            return;
                    }
                    else
                        // IT falls out here, then some other type has been encountered, always assume it is different.
                        return;
                } // When not a DBNull
            } // For each column:
              // All of the columns in the row for version Current are the same as for version Original. Thus the
              // row should be changed to Unchanged instead of Modified. Otherwise no database updates are performed.
            ModDataRow.AcceptChanges();
            // After AcceptChanges the row is Unchanged and its Original values are replaced by
            // Current, so an adapter update skips it.
            if (clsMELRADEX != null)
            {
                if (clsMELRADEX.cMELRADEXLog.LogIsActive == true)
                    clsMELRADEX.cMELRADEXLog.InsertMsg("VerifyRowChanged: Row state reset to Unchanged for Table=" + ModTable.TableName);
            }
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
    }

    /// <summary>
    /// Displays the values of all non-null fields of the row given.
    /// </summary>
    public static string DisplayRow(DataTable Table, DataRow Row)
    {
        string DisplayRow = null!;
        try
        {
            var Msg = new StringBuilder(512);
            Msg.Append("[RowState=");
            Msg.Append(Row.RowState);
            Msg.Append(']');
            // Current values of a deleted row cannot be read, so Original values are shown for
            // every column below.
            if (Row.RowState == DataRowState.Deleted)
                Msg.Append(" --- Original values displayed for deleted record ---");
            if ((Row.RowError ?? "").Length > 0)
            {
                Msg.Append(Environment.NewLine);
                Msg.Append("[RowError=");
                Msg.Append(Row.RowError);
                Msg.Append(']');
            }
            Msg.Append(Environment.NewLine);
            foreach (DataColumn Col in Table.Columns)
            {
                // Caption is shown rather than ColumnName; it defaults to ColumnName when none is
                // set.
                Msg.Append(Col.Caption);
                Msg.Append('=');
                if (Row.RowState == DataRowState.Deleted)
                {
                    if (Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original]))
                        Msg.Append("<DBNull>");
                    else
                        Msg.Append(MELRADEXBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]));
                }
                else if (Convert.IsDBNull(Row[Col.Ordinal]))
                {
                    Msg.Append("<DBNull>");
                    // An Original value is shown only when the row is Modified and the value
                    // differs from Current.
                    if (Row.RowState == DataRowState.Modified && Row.HasVersion(DataRowVersion.Original) && !Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original]))
                    {
                        Msg.Append(", Original="); // Only display original when different
                        Msg.Append(MELRADEXBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]));
                    }
                }
                else
                {
                    Msg.Append(MELRADEXBase.DisplayObject(Row[Col.Ordinal]));
                    // Only display original if different
                    if (Row.RowState == DataRowState.Modified && Row.HasVersion(DataRowVersion.Original))
                    {
                        // The difference is judged on the display text, so values that format the
                        // same are treated as unchanged.
                        if (Convert.IsDBNull(Row[Col.Ordinal, DataRowVersion.Original]))
                            Msg.Append(", Original=<DBNull>");
                        else if (MELRADEXBase.DisplayObject(Row[Col.Ordinal]) != MELRADEXBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]))
                        {
                            Msg.Append(", Original=");
                            Msg.Append(MELRADEXBase.DisplayObject(Row[Col.Ordinal, DataRowVersion.Original]));
                        }
                    }
                }

                Msg.Append(Environment.NewLine);
            }
            DisplayRow = Msg.ToString();
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        return DisplayRow;
    }

    /// <summary>
    /// Displays the complete SQLException or OleDbException message.
    /// </summary>
    /// <param name="ex">The exception object</param>
    /// <param name="SQLState">The SQL error code</param>
    public string DisplayDataException(Exception ex, ref string SQLState)
    {
        // The native error value is discarded.
        var Dummy = 0;
        return DisplayDataException(ex, ref SQLState, ref Dummy);
    }

    /// <summary>
    /// Displays the complete SQLException or OleDbException message.
    /// </summary>
    /// <param name="ex">The exception object</param>
    public string DisplayDataException(Exception ex)
    {
        var SQLState = "";
        var Dummy = 0;
        return DisplayDataException(ex, ref SQLState, ref Dummy);
    }

    /// <summary>
    /// Displays the complete SQLException or OleDbException message.
    /// </summary>
    /// <param name="ex">The Exception object</param>
    /// <param name="SQLState">The SQL error code</param>
    /// <param name="NativeError">The native error, Zero when none.</param>
    /// <remarks>If no Native error occurs, then no parameters are returned</remarks>
    public string DisplayDataException(Exception ex, ref string SQLState, ref int NativeError)
    {
        string DisplayDataException = null!;
        DisplayDataException = "";
        // Both outputs are cleared first, so a non-data exception returns "" and 0.
        SQLState = "";
        NativeError = 0;
        if (ex is SqlException sqlException)
        {
            // Use the errors/warnings collection from the full SQLException object
            foreach (SqlError Err in sqlException.Errors)
            {
                if ((DisplayDataException ?? "").Length > 0)
                    DisplayDataException += "\r\n";
                // For SqlException, the SQLState text is the numeric SqlError.State, not a
                // five-character SQLSTATE, and the same value is repeated as ", State=" below.
                DisplayDataException += "SQLState=" + Err.State;
                // SQLState takes the first non-zero State across all errors.
                if ((SQLState ?? "").Length == 0)
                {
                    if (Err.State != 0)
                        SQLState = Err.State.ToString();
                }
                if (Err.Class != 0)
                    DisplayDataException += ", Severity/Class=" + Err.Class;
                if (Err.LineNumber > 0)
                    DisplayDataException += ", LineNumber=" + Err.LineNumber;
                if (Err.Number != 0)
                {
                    DisplayDataException += ", NativeError=" + Err.Number;
                    // NativeError takes the first non-zero error number; later errors only appear
                    // in the text.
                    if (NativeError == 0)
                        NativeError = Err.Number;
                }
                if ((Err.Procedure ?? "").Length > 0)
                    DisplayDataException += ", Procedure=" + Err.Procedure;
                if (Err.State != 0)
                    DisplayDataException += ", State=" + Err.State;
                if ((Err.Server ?? "").Length > 0)
                    DisplayDataException += ", Server=" + Err.Server;
            }
        }
        else if (ex is OleDbException oleDbException)
        {
            foreach (OleDbError Err in oleDbException.Errors)
            {
                if ((DisplayDataException ?? "").Length > 0)
                    DisplayDataException += "\r\n";
                DisplayDataException += "SQLState=" + Err.SQLState;
                // The first non-empty OLE DB SQLState is kept.
                if ((SQLState ?? "").Length == 0)
                    SQLState = Err.SQLState;
                if (Err.NativeError != 0)
                {
                    DisplayDataException += ", NativeError=" + Err.NativeError;
                    if (NativeError == 0)
                        NativeError = Err.NativeError;
                }
            }
        }
        // Always appended, so for an exception with no database errors the text starts with a
        // newline followed by the exception message.
        DisplayDataException += Environment.NewLine + MELRADEXException.MELRADEX_ExceptionMessage(ex);
        return DisplayDataException;
    }

    /// <summary>
    /// Displays all of the rows of the table which have errors
    /// </summary>
    public static string DisplayErrorRows(DataTable Table)
    {
        string DisplayErrorRows = null!;
        try
        {
            var Msg = new StringBuilder(512);
            // GetErrors returns only rows with HasErrors set, so the result is "" when no row has
            // an error.
            foreach (DataRow Row in Table.GetErrors())
            {
                Msg.Append("--- Row in Error ---");
                Msg.Append(Environment.NewLine);
                Msg.Append(DisplayRow(Table, Row));
            }
            DisplayErrorRows = Msg.ToString();
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        return DisplayErrorRows;
    }

    /// <summary>
    /// Displays all of the changes pending/errors in typical text format
    /// </summary>
    /// <param name="Dataset">The DataSet in question</param>
    /// <param name="AllChanges">If set True, all changes are displayed, default only displays first four</param>
    public static string DisplayDatasetChanges(DataSet Dataset, bool AllChanges = false)
    {
        string DisplayDatasetChanges = null!;
        try
        {
            DataTable Table = null!;
            var Msg = new StringBuilder(512);
            var Rows = 0;
            if (Dataset.HasChanges())
            {
                foreach (DataTable Table1 in Dataset.Tables)
                {
                    // GetChanges returns null for a table without pending changes, hence the null
                    // check.
                    Table = Table1.GetChanges()!;
                    if (Table != null)
                    {
                        if (Table.Rows.Count > 0)
                        {
                            Msg.Append(string.Format("--- {0} Changes to Table {1} ---", Table.Rows.Count, Table1.TableName));
                            Msg.Append(Environment.NewLine);
                            foreach (DataRow Row in Table.Rows)
                            {
                                // Rows is shared across all tables, so without AllChanges the cap
                                // is four rows for the whole DataSet. For example, tables with 3
                                // and 5 changes show 3 and then 1, although the second header
                                // still says 5.
                                if (Rows > 3 && !AllChanges)
                                    break;
                                // Table1 supplies the columns; the change copy has the same
                                // schema.
                                Msg.Append(DisplayRow(Table1, Row));
                                Msg.Append(Environment.NewLine);
                                Rows += 1;
                            }
                        }
                    }
                }
            }
            else
            {
                Msg.Append("There are no changes pending for dataset.");
            }
            DisplayDatasetChanges = Msg.ToString();
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        return DisplayDatasetChanges;
    }

    /// <summary>
    /// Displays all of the changes pending/errors in typical text format
    /// </summary>
    /// <param name="Table">The DataTable in question</param>
    /// <param name="AllChanges">If set True, all changes are displayed, default only displays first four</param>
    public static string DisplayDataTableChanges(DataTable Table, bool AllChanges = false)
    {
        string DisplayDataTableChanges = null!;
        try
        {
            DataTable ChgTable = null!;
            var Msg = new StringBuilder(512);
            var Rows = 0;
            ChgTable = Table.GetChanges()!;
            if (ChgTable != null && ChgTable.Rows.Count > 0)
            {
                Msg.Append(string.Format("--- {0} Changes to Table {1} ---", ChgTable.Rows.Count, Table.TableName));
                Msg.Append(Environment.NewLine);
                foreach (DataRow Row in ChgTable.Rows)
                {
                    // Here the four-row cap applies to this one table only.
                    if (Rows > 3 && !AllChanges)
                        break;
                    Msg.Append(DisplayRow(Table, Row));
                    Msg.Append(Environment.NewLine);
                    Rows += 1;
                }
            }
            else
            {
                // Also used when GetChanges returns null.
                Msg.Append(string.Format("--- There are no changes pending for Table {0} ---", Table.TableName));
            }
            DisplayDataTableChanges = Msg.ToString();
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        return DisplayDataTableChanges;
    }
}
