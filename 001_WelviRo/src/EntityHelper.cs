/*
 * Wraps EF Core database work (raw SQL queries, SaveChanges, raw SQL commands and caller-supplied
 * LINQ delegates) in retry loops that log through the shared MELRADEXBaseSource.cMELRADEX
 * instance, so SetMELRADEXCommon must run before any other member. Each public operation sets a
 * deadline four minutes from its first attempt and runs the call; on failure, the exception goes
 * to ProcessEntityException or straight to ProcessSQLException. FindSQLException digs the
 * SqlException out of the inner-exception chain, and ProcessSQLException decides from its errors
 * whether to retry, ignore or treat the failure as severe, returning a readable error text. Severe
 * errors are also written to the Windows event log and handed to SevereDBErrorCallback. The static
 * s_TransactionCommitErrors map, keyed by managed thread ID and read under a lock, lets a
 * primary-key violation be ignored within 60 seconds of a recorded commit failure on the same
 * thread.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LandaRia;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace WelviRo
{
  /// <summary>
  /// Static-only helpers; all state lives in static fields shared by every caller and thread.
  /// </summary>
  public class EntityHelper
  {
    //Provide a way for the application to supply a method to process a
    //SQL sever severe error (like a reboot).
    public delegate void SevereDBErrorDelegate(string ErrorMessage);
    /// <summary>
    /// Read only inside ProcessSQLException; while it is null, a severe error gets no database
    /// prefix, event-log entry or callback, and only its detail text is returned.
    /// </summary>
    public static SevereDBErrorDelegate SevereDBErrorCallback;

    /// <summary>
    /// Used to build the trace routine name passed to MELRADEXEnter in GetSQLVersionDisplay.
    /// </summary>
    private static string ModuleName = nameof(EntityHelper);
    /// <summary>
    /// Stores the shared logging/diagnostic instance that every other member dereferences, then
    /// traces its DLL version once at setup.
    /// </summary>
    public static void SetMELRADEXCommon(MELRADEXBase clsMELRADEX)
    {
      MELRADEXBaseSource.cMELRADEX = clsMELRADEX;
      MELRADEXBaseSource.cMELRADEX.TraceDLLVersion();
    }
    //Process a Entity Framework exception, do some logging and return an MELRADEXException
    private static MELRADEXException ProcessEntityException(Exception ex, ref bool IgnoreError, ref bool RetryCommand, DateTime RetryTimeout,
      string DBProviderConnectionString)
    {
      // Builds the exception the caller will throw; it is returned rather than thrown so the
      // caller can decide to retry or ignore first.
      MELRADEXException MELRADEXEx = null;
      //if a machine restarts then a low level SQL error occurs and is included in DbUpdateException's innerException
      SqlException SQLEx = FindSQLException(ex);
      // Stays empty unless the exception carries EF entity entries, in which case it holds one
      // block per failing entity from DisplayEntityList.
      string sDetail = "";
      if (ex is DbUpdateException)
      {
        sDetail = Environment.NewLine + DisplayEntityList(((DbUpdateException)ex).Entries);
      }
      else if (ex is DbUpdateConcurrencyException)
      {
        sDetail = Environment.NewLine + DisplayEntityList(((DbUpdateConcurrencyException)ex).Entries);
      }

      // Only a SqlException in the chain can set IgnoreError or RetryCommand; for any other
      // exception both keep the caller's values, so non-SQL failures are never retried from here.
      if (SQLEx != null)
      {
        // A local is used so that IgnoreError is only overwritten when a SqlException was actually
        // found.
        bool fIgnoreError = false;
        string sErr = ProcessSQLException(SQLEx, ref fIgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
        IgnoreError = fIgnoreError;
        //Create a new MELRADEXException so that the stack trace includes the point-of-failure.
        MELRADEXEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, false, ex, 0, $"Database update failure. {ex.GetType().Name}:" + Environment.NewLine + sErr,
          MELRADEXBase.EventSeverity.Error, MELRADEXBase.EventCategory.Data | MELRADEXBase.EventCategory.Database);
        if (!string.IsNullOrWhiteSpace(sDetail))
        {
          MELRADEXEx.AddMessage(sDetail);
        }
      }
      else
      {
        MELRADEXEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, false, ex, 0, $"Database update failure. {ex.GetType().Name}:",
          MELRADEXBase.EventSeverity.Error, MELRADEXBase.EventCategory.Data | MELRADEXBase.EventCategory.Database);
        if (!string.IsNullOrWhiteSpace(sDetail))
        {
          MELRADEXEx.AddMessage(sDetail);
        }
      }
      // The log entry is written before the caller decides anything, so retried failures still
      // appear in the log.
      if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
      {
        if (MELRADEXEx != null)
        {
          MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(MELRADEXEx.ToString());
        }
      }

      return MELRADEXEx;
    }
    //Process a SQL Server exceptions, do some logging and return an error message.
    private static string ProcessSQLException(SqlException ex, ref bool IgnoreError, ref bool RetryCommand,
      DateTime RetryTimeout, string DBProviderConnectionString)
    {
      //Since low-level SQL errors was causing problems with retry logic, extract a meaningful error response.
      string Response = null;

      // Accumulates one line per SqlError, such as "SqlError.State=1, Severity/Class=16,
      // LineNumber=3, SqlError.Number=547, Server=X".
      StringBuilder sbDetail = new StringBuilder(4096);
      bool fSevereError = false;
      byte StateHighest = 0;
      int ErrorNumberHighest = 0;
      // Cleared up front so that only the primary-key rule further down can report an ignorable
      // error.
      IgnoreError = false;
      foreach (SqlError Err in ex.Errors)
      {
        if (sbDetail.Length > 0)
        {
          sbDetail.Append(Environment.NewLine);
        }
        sbDetail.Append($"SqlError.State={Err.State.ToString()}");
        if (StateHighest == 0 && Err.State != 0)
        {
          StateHighest = Err.State;
        }
        if (Err.Class != 0)
        {
          //Handle timeout error
          if (Err.Class >= 20 || (Err.Class == 14 && Err.Number == 6005 || Err.Message.Contains("SHUTDOWN")))
          {
            fSevereError = true;
          }
          sbDetail.Append($", Severity/Class={Err.Class.ToString()}");
        }
        if (Err.LineNumber > 0)
        {
          sbDetail.Append($", LineNumber={Err.LineNumber.ToString()}");
        }
        if (Err.Number != 0)
        {
          sbDetail.Append($", SqlError.Number={Err.Number.ToString()}");
          if (ErrorNumberHighest == 0)
          {
            ErrorNumberHighest = Err.Number;
          }
          // The ErrorCode and Message tests look at the whole exception, not this error, so when
          // they match, every error with a nonzero number qualifies and the random sleep runs once
          // per such error before the retry.
          if (Err.Number == 1205 || // Deadlock
            Err.Number == -2 || //Timeout
            ex.ErrorCode == -2 || //Timeout
            ex.Message.Contains("wait operation timed out") //Timeout
            )
          {
            // After the four-minute deadline no retry is requested and the error surfaces to the
            // caller.
            if (DateTime.UtcNow < RetryTimeout)
            {
              //Give other pending transactions a chance to complete
              MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(500, 1500);
              RetryCommand = true;
            }
          }
        }
        if ((Err.Procedure ?? "").Length > 0)
        {
          sbDetail.Append(", Procedure=" + Err.Procedure);
        }
        if ((Err.Server ?? "").Length > 0)
        {
          sbDetail.Append(", Server=" + Err.Server);
        }
      }

      //Retry transient and timeout errors
      if (!RetryCommand && DateTime.UtcNow < RetryTimeout)
      {
        //"{"Transaction (Process ID 79) was deadlocked on resources with another process and has been chosen as the deadlock victim. Rerun the transaction."}
        string sMessage = ex.Message.ToUpperInvariant();
        //Give other pending transactions a chance to complete
        if (ex.Message.Contains("Physical connection is not usable") ||
          sMessage.Contains("TIMED OUT") ||
          sMessage.Contains("DEADLOCK"))
        {
          MELRADEXBaseSource.cMELRADEX.MELRADEX_SleepRandom(500, 1500);
          RetryCommand = true;
        }
        else if (sMessage.Contains("PRIMARY KEY"))
        {
          //Sometimes there will be a primary key violation when a transaction commit fails with a timeout. 
          //I haven't been able to reproduce this but it seems to only happen the few seconds after a timeout.
          //301 SQL Server Transaction Manager seems to think that the committ was successful when the commit
          //actually failed and is retrying. The exception is ignored to avoid this. Most likely all but the first
          //record(s) were written and the transaction is trying to recover.
          lock(s_TransactionCommitErrors)
          {
            // The lock serializes access to the static map, which every thread shares.
            DateTime LastCommitError = MELRADEXBase.DBDateZero;
            // The key is the managed thread ID, so only a commit failure recorded on this same
            // thread can cause the ignore.
            int CurrentTaskId = Environment.CurrentManagedThreadId;
            // Trace: an entry recorded at 10:00:00 and this error at 10:00:45 falls within the
            // 60-second window, so the error is ignored and the entry removed; a second violation
            // in the same window is then not ignored. At 10:01:01 the entry is kept and the error
            // is reported.
            if (s_TransactionCommitErrors.TryGetValue(CurrentTaskId, out LastCommitError))
            {
              if (LastCommitError >= DateTime.UtcNow.AddSeconds(-60))
              {
                sbDetail.Insert(0, "Ignoring error after commit failure. " + Environment.NewLine);
                IgnoreError = true;
                s_TransactionCommitErrors.Remove(CurrentTaskId);
              }
            }
          }
        }
      }

      // The severe-error path runs only when a callback is registered; without one, a severe error
      // is reported like any other.
      if (fSevereError && SevereDBErrorCallback != null)
      {
        // ExecuteLinqQuery and ExecuteLinqQueryAsync pass an empty string, so their severe errors
        // carry no database/server prefix.
        if(!string.IsNullOrEmpty(DBProviderConnectionString))
        {
					SqlConnectionStringBuilder sqlStringBuilder = new SqlConnectionStringBuilder
          {
						ConnectionString = DBProviderConnectionString
          };
          sbDetail.Insert(0, $"Unable to access the database '{sqlStringBuilder.InitialCatalog}' on '{sqlStringBuilder.DataSource}." + Environment.NewLine);
        }
        // Response is captured before the full exception message is appended, so the caller gets
        // the shorter text while the event log and callback get the longer one.
        Response = sbDetail.ToString();
        sbDetail.Append(MELRADEXException.MELRADEX_ExceptionMessage(ex));
        // Writing to the event log is limited to Windows hosts.
        if (MELRADEXBase.IsWindows)
        {
          //From the Windows Application Event Log (not Application Log):
          //	Event 26 Forced Termination Due to Error Processing Exception: Entity Framework voluntarily aborts the current process
          //		when it encounters severe errors that may result in inconsistent data.
          //MELRADEX provides write to the event log..
          using (VallaDex.SPIBaseW SPIW = new VallaDex.SPIBaseW(MELRADEXBaseSource.cMELRADEX))
          {
            SPIW.SPI_LogEvent(sbDetail.ToString(), EventLogEntryType.Error, 0);
          }
        }
        SevereDBErrorCallback?.Invoke(sbDetail.ToString());
      }
      else
      {
        Response = sbDetail.ToString();
      }
      return Response;
    }
    //Display the current and changed values in a DbContext entity object
    private static string DisplayEntityList(IEnumerable<EntityEntry> Entries)
    {
      // Entries are separated by blank lines through DisplayEntityItem's own newline handling.
      StringBuilder sb = new StringBuilder(2048);
      foreach (var En in Entries)
      {
        DisplayEntityItem(En, sb);
      }
      return sb.ToString();
    }
    /// <summary>
    /// Appends one block to Msg: a "[Type] State=..." header, then one "Name=value" line per
    /// property, with null shown as "(nothing)".
    /// </summary>
    private static void DisplayEntityItem(EntityEntry EntityEntry, StringBuilder Msg)
    {
      if (Msg.Length > 0)
      {
        Msg.Append(Environment.NewLine);
        Msg.Append(Environment.NewLine);
      }
      Msg.AppendFormat("[{0}] State={1}", EntityEntry.Entity.GetType().ToString(), EntityEntry.State);
      // Deleted entries show original values because their current values are not usable for
      // identifying the row.
      if (EntityEntry.State == EntityState.Deleted)
      {
        Msg.Append(Environment.NewLine);
        Msg.Append("**Displaying Original Values**");
        //For deleted items CurrentValue is null. Using EntityEntry.CurrentValues doesn't help.
        //The orginal values list doesn't provide the primary key value which is what we need.
        foreach (var Pr in EntityEntry.Properties)
        {
          Msg.Append(Environment.NewLine);
          Msg.Append(Pr.Metadata.Name);
          Msg.Append('=');
          if (Pr.OriginalValue == null)
          {
            Msg.Append("(nothing)");
          }
          else
          {
            Msg.Append(MELRADEXBase.DisplayObject(Pr.OriginalValue));
          }
        }
      }
      else
      {
        foreach (var Pr in EntityEntry.Properties)
        {
          Msg.Append(Environment.NewLine);
          Msg.Append(Pr.Metadata.Name);
          Msg.Append('=');
          if (Pr.CurrentValue == null)
          {
            Msg.Append("(nothing)");
          }
          else
          {
            Msg.Append(MELRADEXBase.DisplayObject(Pr.CurrentValue));
          }
          // Trace: a modified property changed from "Bob" to "Rob" prints "Name=Rob,
          // OriginalValue=Bob"; a property flagged modified but compared equal prints only the
          // current value.
          if (Pr.IsModified && !ObjectsAreEqual(Pr.CurrentValue, Pr.OriginalValue))
          {
            Msg.Append(", OriginalValue=");
            if (Pr.OriginalValue == null)
            {
              Msg.Append("(nothing)");
            }
            else
            {
              Msg.Append(MELRADEXBase.DisplayObject(Pr.OriginalValue));
            }
          }
        }
      }
    }
    /// <summary>
    /// The comparison rule is picked from Obj1's type alone; any type not listed (decimal, bool,
    /// byte[] and others) compares as not equal, so its original value is always shown when
    /// modified.
    /// </summary>
    private static bool ObjectsAreEqual(object Obj1, object Obj2)
    {
      if (Obj1 == null)
      {
        return Obj2 == null;
      }
      if (Obj1 is string)
      {
        // Compares text forms, so Obj1 "5" and Obj2 int 5 are equal; a null Obj2 becomes an empty
        // string.
        string s1 = Convert.ToString(Obj1) ?? string.Empty;
        string s2 = Convert.ToString(Obj2) ?? string.Empty;
        return s1 == s2;
      }
      if (Obj1 is long)
      {
        // Convert.ToInt64 turns a null Obj2 into 0, so 0L and null compare as equal; the int
        // branch behaves the same way.
        return Convert.ToInt64(Obj1) == Convert.ToInt64(Obj2);
      }
      if (Obj1 is int)
      {
        return Convert.ToInt32(Obj1) == Convert.ToInt32(Obj2);
      }
      if (Obj1 is System.Guid)
      {
        // A null Obj2, or one that is not a Guid, counts as not equal.
        return Obj2 is System.Guid && (System.Guid)Obj1 == (System.Guid)Obj2;
      }
      //Why can't you compare apples to oranges?
      if (Obj1 is DateTime)
      {
        //I've seen a DateKind.Local incorrectly compared against a DateKind.Unspecified.
        //Convert the time stamps to DateTime because that ignores any type.
        return Convert.ToDateTime(Obj1) == Convert.ToDateTime(Obj2);
      }
      else
      {
        return false;
      }
    }
    //Added SqlQueryAsync for consistency replacing ToScrollableResults (which had reader lock issues)
    public static List<T> SqlQuery<T>(DbContext EntitiesContext, string sql, string DBProviderConnectionString,
      params object[] parameters)
    {
      bool RetryCommand = false;
      // The deadline is set once, outside the loop, so retries do not extend it.
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      List<T> ReturnValue = null;
      // LogTaskId can change as a side effect of logging, so it is saved here and put back after
      // every attempt.
      string SaveLogTaskId = MELRADEXBaseSource.cMELRADEX.LogTaskId;
      do
      {
        RetryCommand = false;
        try
        {
          //See SaveChanges regarding LogTaskId processing.
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            StringBuilder sbDetail = new StringBuilder(4096);
            sbDetail.Append("SqlQuery:");
            sbDetail.Append(Environment.NewLine);
            sbDetail.Append(sql);
            if (parameters != null)
            {
              sbDetail.Append(Environment.NewLine);
              // SqlParameter values are logged by their own names, other values by position;
              // parameters ("a", 5) log as "@P0=..., @P1=...".
              for (int Ix = 0; Ix < parameters.Count(); Ix++)
              {
                object Param = parameters[Ix];
                if (Param is SqlParameter)
                {
                  SqlParameter SqlParam = (SqlParameter)Param;
                  sbDetail.Append(SqlParam.ParameterName);
                  sbDetail.Append('=');
                  sbDetail.Append(MELRADEXBase.DisplayObject(SqlParam.Value));
                }
                else
                {
                  sbDetail.AppendFormat("@P{0}=", Ix);
                  sbDetail.Append(MELRADEXBase.DisplayObject(Param));
                }
                sbDetail.Append(", ");
              }
              //Remove trailing comma and space.
              sbDetail.Remove(sbDetail.Length - 2, 2);
            }
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sbDetail.ToString());
          }
          // ToList runs the query and reads all rows inside the try, so errors during reading are
          // also caught and can be retried.
          ReturnValue = EntitiesContext.Database.SqlQueryRaw<T>(sql, parameters).ToList();
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0:n0} records returned.", ReturnValue.Count));
          }
        }
        catch (Exception ex)
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          bool IgnoreError = false;
          var MELRADEXEx = ProcessEntityException(ex, ref IgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
          // An ignorable error reruns the query instead of returning an empty result.
          if (IgnoreError)
          {
            RetryCommand = true;
          }
          if (!RetryCommand)
          {
            MELRADEXEx.AddMessage(Environment.NewLine + MELRADEXBase.StackTrace(true));
            throw MELRADEXEx;
          }
        }
        finally
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
        }
      }
      while (RetryCommand);

      return ReturnValue;
    }
    /// <summary>
    /// Asynchronous twin of SqlQuery with the same logging, retry and rethrow rules, awaiting
    /// ToListAsync.
    /// </summary>
    public static async Task<List<T>> SqlQueryAsync<T>(DbContext EntitiesContext, string sql, string DBProviderConnectionString,
        params object[] parameters)
    {
      bool RetryCommand = false;
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      List<T> ReturnValue = null;
      string SaveLogTaskId = MELRADEXBaseSource.cMELRADEX.LogTaskId;
      do
      {
        RetryCommand = false;
        try
        {
          //See SaveChangesAsync regarding LogTaskId processing throughout this routine.
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            StringBuilder sbDetail = new StringBuilder(4096);
            sbDetail.Append("SqlQuery:");
            sbDetail.Append(Environment.NewLine);
            sbDetail.Append(sql);
            if (parameters != null)
            {
              sbDetail.Append(Environment.NewLine);
              for (int Ix = 0; Ix < parameters.Count(); Ix++)
              {
                object Param = parameters[Ix];
                if (Param is SqlParameter)
                {
                  SqlParameter SqlParam = (SqlParameter)Param;
                  sbDetail.Append(SqlParam.ParameterName);
                  sbDetail.Append('=');
                  sbDetail.Append(MELRADEXBase.DisplayObject(SqlParam.Value));
                }
                else
                {
                  sbDetail.AppendFormat("@P{0}=", Ix);
                  sbDetail.Append(MELRADEXBase.DisplayObject(Param));
                }
                sbDetail.Append(", ");
              }
              //Remove trailing comma and space.
              sbDetail.Remove(sbDetail.Length - 2, 2);
            }
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sbDetail.ToString());
          }
          // Awaited inside the try so faults while reading rows reach the catch below.
          ReturnValue = await EntitiesContext.Database.SqlQueryRaw<T>(sql, parameters).ToListAsync();
					MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
					if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0:n0} records returned.", ReturnValue.Count));
          }
        }
        catch (Exception ex)
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          bool IgnoreError = false;
          var MELRADEXEx = ProcessEntityException(ex, ref IgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
          if (IgnoreError)
          {
            RetryCommand = true;
          }
          if (!RetryCommand)
          {
            MELRADEXEx.AddMessage(Environment.NewLine + MELRADEXBase.StackTrace(true));
            throw MELRADEXEx;
          }
        }
				finally
				{
					MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
				}
			}
			while (RetryCommand);

      return ReturnValue;
    }
    /// <summary>
    /// Synchronous entry point: it takes the caller description here, before any async frames
    /// exist, and runs SaveChangesAsync to completion through ExecuteAsyncFunction.
    /// </summary>
    public static int SaveChanges(DbContext EntitiesContext, string DBProviderConnectionString)
    {
      string CallingRoutine = MELRADEXBase.StackFrame(true, 2);
      return MELRADEXBaseSource.cMELRADEX.ExecuteAsyncFunction<int>(() => SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallingRoutine), nameof(SaveChangesAsync));
    }
    //Seen in the event list: {Transaction (Process ID 256) was deadlocked on lock resources 
    //   with another process and has been chosen as the deadlock victim. Rerun the transaction.
    //Also {"Invalid operation. The connection is closed."}
    public async static Task<int> SaveChangesAsync(DbContext EntitiesContext, string DBProviderConnectionString)
    {
      // Captured here and passed on so the log line names the code that called this method rather
      // than an async frame.
      string CallingRoutine = MELRADEXBase.StackFrame(true, 2);
      return await SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallingRoutine);
    }
    //Tasks: The CallingRoutine parameter works around incorrect response by MELRADEXBaseSource.cMELRADEX.MELRADEX_CaptureStackFrame()
    public async static Task<int> SaveChangesAsync(DbContext EntitiesContext, string DBProviderConnectionString, string CallingRoutine)
    {
      int Response = 0;
      bool RetryCommand = false;
      // Fixed four-minute window measured from the first attempt.
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      Stopwatch RoutineTimer = null;
      MELRADEXException MELRADEXEx = null;
      do
      {
        RetryCommand = false;
        MELRADEXEx = null;
        try
        {
          //The LogTaskId is "sticky" and it can be changed after routines that log something. Reset the value afterwards.
          //The LogTaskId will still be different after this call if something was logged within but we reset the variable for the next call.
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            RoutineTimer = Stopwatch.StartNew();
            TraceSaveChanges(EntitiesContext);
            Response = await EntitiesContext.SaveChangesAsync();
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive && RoutineTimer != null)
            {
              RoutineTimer.Stop();
              MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SaveChanges: {0:n0} records updated, Duration={1}, {2}", Response, MELRADEXBase.FormatDuration(RoutineTimer.ElapsedMilliseconds), CallingRoutine));
              RoutineTimer = null;
            }
          }
          else
          {
            Response = EntitiesContext.SaveChanges();
          }
        }
        catch (DbUpdateException DBEx)
        {
          // The builder starts with "DbUpdateException: ", so every Data entry and entity block
          // after it begins on a new line.
          StringBuilder sb = new StringBuilder(2048);
          sb.Append("DbUpdateException: ");
          if (DBEx.Data != null)
          {
            foreach (System.Collections.DictionaryEntry Ane in DBEx.Data)
            {
              if (sb.Length > 0)
              {
                sb.Append(Environment.NewLine);
              }
              sb.AppendFormat("Data.Key={0}, Value={1}", Ane.Key, Ane.Value);
            }
          }
          if (DBEx.Entries != null)
          {
            foreach (var En in DBEx.Entries)
            {
              if (sb.Length > 0)
              {
                sb.Append(Environment.NewLine);
              }
              EntityHelper.DisplayEntityItem(En, sb);
            }
          }
          bool IgnoreError = false;
          // RetryCommand may come back true; MELRADEXEx is still assigned, but the loop repeats
          // and clears it at the start of the next pass.
          MELRADEXEx = ProcessEntityException(DBEx, ref IgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
          MELRADEXEx.AddMessage(Environment.NewLine + sb.ToString());
        }
        catch (Exception ex)
        {
          bool IgnoreError = false;
          // A retry or ignore result still leaves MELRADEXEx set. On an ignored error with no
          // retry, the exception is still thrown after the loop, because IgnoreError is not
          // checked here.
          MELRADEXEx = ProcessEntityException(ex, ref IgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
        }
        finally
        {
          //If trace logging is enabled then RoutineTimer could already be stopped AND NULL.
          if (RoutineTimer != null && !RetryCommand)
          {
            RoutineTimer.Stop();
            RoutineTimer = null;
          }
        }
      } while (RetryCommand);

      // Failure is thrown only after the loop ends, so a retry that succeeds clears MELRADEXEx at
      // the start of the next pass.
      if (MELRADEXEx != null)
      {
        MELRADEXEx.AddMessage(Environment.NewLine + MELRADEXBase.StackTrace(true));
        throw MELRADEXEx;
      }
      return Response;
    }
    /// <summary>
    /// Logs each pending (non-Unchanged) entity and a per-type summary such as "Order: 2 adds, 0
    /// deletes, 1 updates", but only when either bit 65536 or bit 1048576 is set in DetailLevel.
    /// </summary>
    private static void TraceSaveChanges(DbContext EntitiesContext)
    {
      //Trace Level 1 - 65536=Entity Support 2 = 65536 + (1048576 = Code Enter/Exit)
      //Insert entity counts by type if we are tracing the insert, update and delete counts by entity type.
      if ((MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.DetailLevel & 65536) != 0 || (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.DetailLevel & 1048576) != 0)
      {
        StringBuilder sbDetail = new StringBuilder(2048);
        // Keys are full type names compared without case.
        Dictionary<string, EntityChangeCounts> ListByType = new Dictionary<string, EntityChangeCounts>(256, StringComparer.OrdinalIgnoreCase);
        foreach (var En in EntitiesContext.ChangeTracker.Entries())
        {
          if (En.State != EntityState.Unchanged)
          {
            DisplayEntityItem(En, sbDetail);
            sbDetail.Append(Environment.NewLine);
            string sType = En.Entity.GetType().ToString();
            EntityChangeCounts EChgCount = null;
            if (!ListByType.TryGetValue(sType, out EChgCount))
            {
              EChgCount = new EntityChangeCounts();
              ListByType.Add(sType, EChgCount);
            }
            switch (En.State)
            {
              case EntityState.Added:
                EChgCount.Adds++;
                break;
              case EntityState.Deleted:
                EChgCount.Deletes++;
                break;
              case EntityState.Modified:
                EChgCount.Updates++;
                break;
              default:
                break;
            }
          }
        }
        foreach (var Ane in ListByType)
        {
          EntityChangeCounts C2 = Ane.Value;
          // Types whose pending entries fall in no counted state are left out of the summary.
          if (C2.Adds > 0 || C2.Deletes > 0 || C2.Updates > 0)
          {
            sbDetail.AppendFormat("{0}: {1:n0} adds, {2:n0} deletes, {3:n0} updates", Ane.Key, C2.Adds, C2.Deletes, C2.Updates);
            sbDetail.AppendLine();
          }
        }
        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sbDetail.ToString());
      }
    }
    /// <summary>
    /// Mutable per-type tally filled by TraceSaveChanges.
    /// </summary>
    private class EntityChangeCounts
    {
      public int Adds { get; set; }
      public int Deletes { get; set; }
      public int Updates { get; set; }
    }
    //Execute a stored procedure with MELRADEX log tracing
    public static int ExecuteSqlCommand(DbContext EntitiesContext, string sql, string DBProviderConnectionString, 
      params Object[] parameters)
    {      
      string CallingRoutine = MELRADEXBase.StackFrame(true, 2); 
      return MELRADEXBaseSource.cMELRADEX.ExecuteAsyncFunction<int>(() => ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, CallingRoutine, parameters), nameof(ExecuteSqlCommandAsync));
    }

    //Execute a stored procedure with MELRADEX log tracing
    public async static Task<int> ExecuteSqlCommandAsync(DbContext EntitiesContext, string sql, string DBProviderConnectionString,
      params Object[] parameters)
    {
      string CallingRoutine = MELRADEXBase.StackFrame(true, 2);
      return await ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, CallingRoutine, parameters);
    }

    //Execute a stored procedure with MELRADEX log tracing
    public async static Task<int> ExecuteSqlCommandAsync(DbContext EntitiesContext, string sql, string DBProviderConnectionString,
      string CallingRoutine, params Object[] parameters)
    {
      int RetVal = 0;
      bool RetryCommand = false;
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      // Created once and started on every attempt without a reset, so the logged duration is the
      // total across all attempts.
      Stopwatch CmdStopwatch = new Stopwatch();
      do
      {
        RetryCommand = false;
        try
        {
          CmdStopwatch.Start();
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            TraceExecuteSqlParameters(sql, parameters);
          }
          RetVal = await EntitiesContext.Database.ExecuteSqlRawAsync(sql, parameters);
          CmdStopwatch.Stop();
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0:n0} records affected, Duration={1}, {2}", RetVal, MELRADEXBase.FormatDuration(CmdStopwatch.Elapsed.TotalMilliseconds), CallingRoutine));
          }
        }
        catch (Exception ex)
        {
          CmdStopwatch.Stop();
          bool IgnoreError = false;
          MELRADEXException MELRADEXEx = ProcessEntityException(ex, ref IgnoreError, ref RetryCommand, RetryTimeout, DBProviderConnectionString);
          if (IgnoreError)
          {
            // Clearing the exception makes the check below skip the throw, so the method returns
            // normally.
            MELRADEXEx = null;
            //It's not really a retry but it does allow the sproc to be called again if the user accidently clicks twice.
            RetryCommand = false;
          }
          if (!RetryCommand && MELRADEXEx != null)
          {
            MELRADEXEx.AddMessage(Environment.NewLine + MELRADEXBase.StackTrace(true));
            throw MELRADEXEx;
          }
        }
      }
      while (RetryCommand);
      return RetVal;
    }
    /// <summary>
    /// Logs the command text and its parameters in the same name/position format used by SqlQuery.
    /// </summary>
    private static void TraceExecuteSqlParameters(string sql, params Object[] parameters)
    {
      StringBuilder sbDetail = new StringBuilder(4096);
      sbDetail.Append("ExecuteSqlCommand:");
      sbDetail.Append(Environment.NewLine);
      sbDetail.Append(sql);
      if (parameters != null)
      {
        sbDetail.Append(Environment.NewLine);
        for (int Ix = 0; Ix < parameters.Count(); Ix++)
        {
          object Param = parameters[Ix];
          if (Param is SqlParameter)
          {
            SqlParameter SqlParam = (SqlParameter)Param;
            sbDetail.Append(SqlParam.ParameterName);
            sbDetail.Append('=');
            sbDetail.Append(MELRADEXBase.DisplayObject(SqlParam.Value));
          }
          else
          {
            sbDetail.AppendFormat("@P{0}=", Ix);
            sbDetail.Append(MELRADEXBase.DisplayObject(Param));
          }
          sbDetail.Append(", ");
        }
        //Remove trailing comma and space.
        sbDetail.Remove(sbDetail.Length - 2, 2);
      }
      MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sbDetail.ToString());
    }
    //Execute a Linq query.
    public static T ExecuteLinqQuery<T>(Func<T> LinqFunction, string Description = null)
    {
      bool RetryCommand = false;
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      int RetryCount = 0;
      T ReturnValue = default;
      string SaveLogTaskId = MELRADEXBaseSource.cMELRADEX.LogTaskId;
      System.Diagnostics.Stopwatch QueryStopwatch = new Stopwatch();
      do
      {
        //Assume no error.
        RetryCommand = false;
        RetryCount++;
        try
        {
          QueryStopwatch.Start();
          if(!string.IsNullOrEmpty(Description) && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Executing Query for {Description}");
          }
          ReturnValue = LinqFunction();
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
        }
        catch (Exception ex)
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          SqlException SQLEx = FindSQLException(ex);
          if (SQLEx != null)
          {
            bool IgnoreError = false;
            // No connection string is available here, so a severe error's text has no
            // database/server prefix.
            string sErr = ProcessSQLException(SQLEx, ref IgnoreError, ref RetryCommand, RetryTimeout, "");
				    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
				    {
              MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sErr);
            }
            if (IgnoreError)
            {
              // An ignorable error reruns the delegate rather than returning.
              SQLEx = null;
              RetryCommand = true;
            }
          }
          if (!RetryCommand)
          {
            // Rethrows the original exception, not a MELRADEXException, keeping its stack trace.
            throw;
          }
        }
        finally
        {
          // Runs after every attempt, successful or not, so a retried query logs one summary line
          // per attempt; this version calls InsertMsg without checking LogIsActive.
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          QueryStopwatch.Stop();
          string sCount = "";
          // A default value, including 0 for an int T or false for a bool T, is shown as
          // "(Nothing)".
          if (object.Equals(ReturnValue, default))
          {
            sCount = "(Nothing)";
          }
          else if (ReturnValue is System.Collections.IList)
          {
            // A three-element list logs "3 items"; string results are cut to 255 characters.
            sCount = string.Format("{0:n0} items", ((System.Collections.IList)ReturnValue).Count);
          }
          else if (ReturnValue is System.Collections.IDictionary)
          {
            sCount = string.Format("{0:n0} items", ((System.Collections.IDictionary)ReturnValue).Count);
          }
          else if (ReturnValue is System.Collections.Generic.IEnumerable<T>)
          {
            sCount = string.Format("{0:n0} items", ((System.Collections.Generic.IEnumerable<T>)ReturnValue).Count());
          }
          else if (ReturnValue is System.Collections.Generic.ISet<T>)
          {
            sCount = string.Format("{0:n0} items", ((System.Collections.Generic.ISet<T>)ReturnValue).Count);
          }
          else if (ReturnValue is string)
          {
            sCount = MELRADEXBase.Left(string.Format("{0}", ReturnValue), 255);
          }
          else
          {
            sCount = MELRADEXBase.DisplayObject(ReturnValue); 
          }
          MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Query {0} Duration={1}, Returned {2}", Description, MELRADEXBase.FormatDuration(QueryStopwatch.Elapsed.TotalMilliseconds), sCount));
        }
      }
      while (RetryCommand);
      MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
      return ReturnValue;
    }
    //Execute a Linq query with an async operator.
    public static async Task<T> ExecuteLinqQueryAsync<T>(Func<Task<T>> LinqFunction, string Description = null)
    {
      bool RetryCommand = false;
      DateTime RetryTimeout = DateTime.UtcNow.AddMinutes(4);
      int RetryCount = 0;
      T ReturnValue = default;
      string SaveLogTaskId = MELRADEXBaseSource.cMELRADEX.LogTaskId;
      System.Diagnostics.Stopwatch QueryStopwatch = new Stopwatch();
      do
      {
        //Assume no error.
        RetryCommand = false;
        RetryCount++;
        try
        {
          QueryStopwatch.Start();
          if (!string.IsNullOrEmpty(Description) && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Executing Query for {Description}");
          }
          // The awaited task must finish the query itself so that its failure surfaces in this
          // catch.
          ReturnValue = await LinqFunction();
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
        }
        catch (Exception ex)
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          SqlException SQLEx = FindSQLException(ex);
          if (SQLEx != null)
          {
            bool IgnoreError = false;
            string sErr = ProcessSQLException(SQLEx, ref IgnoreError, ref RetryCommand, RetryTimeout, "");
						//Trace the event. Also makes it easier to see what is going on.
						if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
						{
              MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sErr);
            }
            if (IgnoreError)
            {
              SQLEx = null;
              RetryCommand = true;
            }
          }
          //Melradex log error if not already done
          else if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(MELRADEXException.MELRADEX_ExceptionMessage(ex));
          }
          if (!RetryCommand)
          {
            throw;
          }
				}
        finally
        {
          MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
          QueryStopwatch.Stop();
          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            string sCount = "";
            if (object.Equals(ReturnValue, default))
            {
              sCount = "(Nothing)";
            }
            else if (ReturnValue is System.Collections.IList)
            {
              sCount = string.Format("{0:n0} items", ((System.Collections.IList)ReturnValue).Count);
            }
            else if (ReturnValue is System.Collections.IDictionary)
            {
              sCount = string.Format("{0:n0} items", ((System.Collections.IDictionary)ReturnValue).Count);
            }
            else if (ReturnValue is System.Collections.Generic.IEnumerable<T>)
            {
              sCount = string.Format("{0:n0} items", ((System.Collections.Generic.IEnumerable<T>)ReturnValue).Count());
            }
            else if (ReturnValue is System.Collections.Generic.ISet<T>)
            {
              sCount = string.Format("{0:n0} items", ((System.Collections.Generic.ISet<T>)ReturnValue).Count);
            }
            else if (ReturnValue is string)
            {
              sCount = MELRADEXBase.Left(string.Format("{0}", ReturnValue), 255);
            }
            else
            {
              sCount = MELRADEXBase.DisplayObject(ReturnValue);
            }
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Query {0} Duration={1}, Returned {2}", Description, MELRADEXBase.FormatDuration(QueryStopwatch.Elapsed.TotalMilliseconds), sCount));
          }
        }
      }
      while (RetryCommand);
      MELRADEXBaseSource.cMELRADEX.LogTaskId = SaveLogTaskId;
      return ReturnValue;
    }
    /// <summary>
    /// Trace: "a*b_c?" is escaped first to "a*b[_]c?", then becomes "a%b[_]c_"; escaping first
    /// keeps the % and _ produced from * and ? from being escaped.
    /// </summary>
    public static string WildcardToSqlLike(string WildcardString)
    {
      return EscapeSqlLikeCharacters(WildcardString).Replace("*", "%").Replace("?", "_");
    }
    /// <summary>
    /// "[" is replaced first so the brackets added around % and _ are not escaped again: "50%_[x"
    /// becomes "50[%][_][[]x". A null argument throws.
    /// </summary>
    public static string EscapeSqlLikeCharacters(string SQLString)
    {
      return SQLString.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
    }
    /// <summary>
    /// Walks InnerException links outermost first and returns the first SqlException found, or
    /// null; for an AggregateException only its first inner exception is followed.
    /// </summary>
    internal static SqlException FindSQLException(Exception ex)
    {
      //For EF calls, navigate the (possible) exception chain to find the underlying SQL error
      if (ex == null)
      {
        return null;
      }
      if (ex is SqlException)
      {
        return (SqlException)ex;
      }
      //The chain potentially ends with no inner exception
      if (ex.InnerException == null)
      {
        return null;
      }
      //Process the inner exception...
      return FindSQLException(ex.InnerException);
    }
    /// <summary>
    /// Maps a managed thread ID to the UTC time of a commit failure; this class only reads and
    /// removes entries, always under a lock on the map itself.
    /// </summary>
    internal static Dictionary<int, DateTime> s_TransactionCommitErrors = new Dictionary<int, DateTime>();
    /// <summary>
    /// Never throws. Failures come back as text after being reported through
    /// MELRADEX_AssertErrAttach.
    /// </summary>
    public static string GetSQLVersionDisplay(string DBProviderConnectionString)
    {
      int SaveTraceRoutineId = 0;
      try
      {
        SaveTraceRoutineId = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(GetSQLVersionDisplay), MELRADEXBase.EnterExitTraceLevels.Information);
        string sSQLVersion;
        // Uses its own SqlConnection, independent of any DbContext, and disposes it before
        // returning.
        using (SqlConnection MyConnection = new SqlConnection(DBProviderConnectionString))
        {
          MyConnection.Open();
          using (SqlCommand MyCommand = new SqlCommand("SELECT SERVERPROPERTY('productversion') AS Version, " +
            "SERVERPROPERTY('edition') AS Edition, " +
            "SERVERPROPERTY('productlevel') AS ProductLevel, " +
            "SERVERPROPERTY('collation') AS Collation, " +
            "CASE WHEN SERVERPROPERTY('IsClustered') = 1 THEN 'Yes' ELSE 'No' END AS IsClustered ", MyConnection))
          {
            using (SqlDataReader MyReader = MyCommand.ExecuteReader())
            {
              // The query yields a single row; the else branch only covers an empty result.
              if (MyReader.Read())
              {
                sSQLVersion = string.Format("SQL Version={0}, Edition={1}, Product Level={2}, Collation={3}, IsClustered={4}",
                MyReader["Version"], MyReader["Edition"], MyReader["ProductLevel"], MyReader["Collation"], MyReader["IsClustered"]);
              }
              else
              {
                sSQLVersion = "Unable to read SQL version information. ";
              }
            }
          }
        }
        return sSQLVersion;
      }
      catch (Exception ex)
      {
        MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
        return "Unable to get SQL version. " + Environment.NewLine + MELRADEXException.MELRADEX_ExceptionMessage(ex);
      }
      finally
      {
        // Pairs with the MELRADEXEnter call above on every path, including the failure path.
        MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SaveTraceRoutineId);
      }
    }
  }
}
