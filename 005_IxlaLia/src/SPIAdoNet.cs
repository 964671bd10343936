using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;

using LandaRia;
using static LandaRia.MELRADEXBase;
using static MELRADEXBaseSource;
using static LandaRia.MELRADEXBase.EnterExitTraceLevels;
using static LandaRia.MELRADEXBase.EventCategory;
using static LandaRia.MELRADEXBase.EventSeverity;
namespace IxlaLia
{
   /// <summary>For executing SQL statements from within a .NET Core application.</summary>
   public partial class SPIAdoNet: IDisposable
   {
      private const string ModuleName              = "SPIAdoNet"; // Name of this module.

      /// <summary>
      /// Upper bound on retries when the database reports locks or timeouts.
      /// </summary>
      private const int    RetryLimit              = 300;        // Number of retries upon locks and timeouts.

      /// <summary>Ids of the messages this class looks up in the text table.</summary>
      /// <remarks>ERR_DB_DOWN is the severe-error message HandleDataException formats with the
      /// database path (7038). The text table is not in this tree, so the other ids are numbers of
      /// this class's own.</remarks>
      internal enum SPIDBMsgs
      {
         ERR_DB_DOWN = 7038,
         ERR_ADONET_OPEN_FAILED = 7100,
         ERR_NULL_CONNECTNG_STRING = 7101,
         uERR_GENERAL_LOGIN_ERROR = 7102
      }

      /// <summary>Error numbers this class attaches and returns.</summary>
      internal enum MiscConstants
      {
         ERR_ADONET_OPEN_FAILED = SPIDBMsgs.ERR_ADONET_OPEN_FAILED
      }

      /// <summary>
      /// Returns milliseconds since system start as an int. The count wraps about every 49.7 days,
      /// so intervals must be taken as differences of two ticks.
      /// </summary>
      [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, EntryPoint = "GetTickCount")]
      private static extern int GetTickCount();

      /// <summary>Used when encrypting data in the database for back-ups.</summary>
      internal SPICryptoLib.SPICrypto               g_cCrypto;

      /// Use this to call us back when needed.
      public              SPIAdoNet.SevereDBErrorDelegate SevereDBErrorCallback;
      public              int                   DBOpenCount;         // Number of ADO.NET opens.
      public              int                   DBOpenFails;         // Number of ADO.NET open failures.

      public                    OleDbConnection       OleDBConnection; // ADO.NET connection object.
      public                    SqlConnection         SQLDBConnection; // ADO.NET SQL Server connection object.
      public bool                  AllowSQLPrepares        = false;      // True if SQL statements allowed to be prepared.

      private              bool                  m_SQLServer = false;
      private              int                   m_SqlVersionNum = 0;

      private              string                m_DBInfoFolder;

      private              bool                  m_NoConnPooling   = false;
      private              bool                  m_UseTransactionScope = false;
      private              DateTime              m_TransStartTime = MELRADEXBase.DBDateZero;
      private              int                   m_ConnectionThreadId   = 0;
      private              string                m_ConnectionThreadName = "";
      private              int                   m_TransactionThreadId  = 0;

         // SPI_Control table row retrievals.
      private const        string                m_SQLGetInt           = "SELECT IntegerValue FROM SPI_Control WHERE ItemName = @ItemName";
      /// <summary>
      /// Each prepared-command field caches the command for its SQL text, one for each provider.
      /// The field is passed by ref so ExecutePreparedCmd can create it on first use and reuse it
      /// afterwards.
      /// </summary>
      private              SqlCommand            m_CmdSQLGetInt        = null;
      private              OleDbCommand          m_CmdOleGetInt        = null;
      private const        string                m_SQLGetDate          = "SELECT DateValue FROM SPI_Control WHERE ItemName = @ItemName";
      private              SqlCommand            m_CmdSQLGetDate       = null;
      private              OleDbCommand          m_CmdOleGetDate       = null;
      private const        string                m_SQLGetDec           = "SELECT CurrencyValue FROM SPI_Control WHERE ItemName = @ItemName";
      private              SqlCommand            m_CmdSQLGetDec        = null;
      private              OleDbCommand          m_CmdOleGetDec        = null;
      private const        string                m_SQLGetFloat         = "SELECT FloatValue FROM SPI_Control WHERE ItemName = @ItemName";
      private const        string                m_SQLGetString        = "SELECT StringValue FROM SPI_Control WHERE ItemName = @ItemName";
      private              SqlCommand            m_CmdSQLGetString     = null;
      private              OleDbCommand          m_CmdOleGetString     = null;
      private const        string                m_SQLInsertCtl        = "INSERT INTO [SPI_Control] ([CurrencyValue], [DateValue], [FloatValue], [IntegerValue], [ItemDescription], [ItemName], [LastAltered], [LastUser], [StringValue]) VALUES (@CurrencyValue, @DateValue, @FloatValue, @IntegerValue, @ItemDescription, @ItemName, @LastAltered, @LastUser, @StringValue)";
      private const        string                m_SQLUpdateCtl        = "UPDATE SPI_Control SET CurrencyValue = @CurrencyValue, DateValue = @DateValue, FloatValue = @FloatValue, IntegerValue = @IntegerValue, ItemDescription = @ItemDescription, LastAltered = @LastAltered, LastUser = @LastUser, StringValue = @StringValue WHERE (ItemName = @ItemName)";
      private              SqlCommand            m_CmdSQLUpdateCtl     = null;
      private              OleDbCommand          m_CmdOleUpdateCtl     = null;
      private const        string                m_SQLIncrCtl          = "UPDATE SPI_Control SET IntegerValue = @IntegerValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and (IntegerValue = @Original_IntegerValue or IntegerValue is null)";
      private              SqlCommand            m_CmdSQLIncrCtl       = null;
      private              OleDbCommand          m_CmdOleIncrCtl       = null;
      private const        string                m_SQLIncrDecCtl          = "UPDATE SPI_Control SET CurrencyValue = @CurrencyValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and (CurrencyValue = @Original_CurrencyValue or CurrencyValue is null)";
      private              SqlCommand            m_CmdSQLIncrDecCtl       = null;
      private              OleDbCommand          m_CmdOleIncrDecCtl       = null;

      /// <summary>String containing fully qualifed server name of SQL Server failover partner.</summary>
      /// <remarks>Needed when we protect basic sync against failed server. May be empty.</remarks>
      public               string                SQLFailoverPartner
      {
         get => _SQLFailoverPartner;
         set
         {
            // The connection string is rebuilt only when the value actually changes, so setting
            // the same partner again has no effect.
            if (value != _SQLFailoverPartner)
            {
               if (cMELRADEX.cMELRADEXLog.LogIsActive)
               {
                  cMELRADEX.cMELRADEXLog.InsertMsg($"SPIAdoNet Set SQLFailoverPartner={value}", true, true);
               }
               _SQLFailoverPartner = value;
               BuildConnectionString();
            }
         }
      }
      /// <summary>Folder containing SPIAdNet.xml.</summary>
      public               string                DBInfoFolder
      {
         get
         {
            // A null or empty folder falls back to the shared data folder for the product version,
            // and that value is then kept.
            if ((m_DBInfoFolder??"").Length == 0)
            {
               m_DBInfoFolder = cMELRADEX.SharedDataFolderForProductVersion;
            }
            return m_DBInfoFolder;
         }
         // A trailing backslash is added so a file name can be appended directly.
         set { m_DBInfoFolder = cMELRADEX.MELRADEX_BackslashAtEnd(value); }
      }
      /// <summary>Contains the name of the file to find connection information, defaults to SPIAdoNet.xml.</summary>
      public       string               DBInfoFileName         
      {
         get { return m_DBInfoFileName; }
         set
         {
            // A null or empty name resets the file name to SPIAdoNet.xml.
            if ((value??"").Length > 0)
            {
               m_DBInfoFileName = value;
            }
            else
            {
               m_DBInfoFileName = "SPIAdoNet.xml";
            }
         }
      }

      /// <summary>Get/set if this connection is allowed to do truncate on SQL tables allows as a general caller option.</summary>
      /// <remarks>Truncate is only permitted on SQL data sources.</remarks>
      public       bool                 CanTruncate
      {
         // This returns false on a non-SQL Server connection even after it has been set to true.
         get { return m_AllowTruncate && IsSqlServer; }
         set { m_AllowTruncate = value; }
      }


      // IMPLEMENTATION ----------------------------------------------------------------------------------------------------

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a string value from the database.  If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public string ControlValueGet(string ItemName, string DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         string               RetVal = null;
         int                  Lvl = 0;

         try
         {
            // Every public method takes LockAdoNet before any database work and releases it in
            // finally, so only one thread uses the shared commands and connection at a time. The
            // typed ControlValueGet calls inside the setters are not used for this reason, because
            // they would wait on the same lock.
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);

            object   Result = null;
            ExecutePreparedCmd(m_SQLGetString, ref m_CmdSQLGetString, ref m_CmdOleGetString, 60, [ItemName], ["@ItemName"], ref Result);

            // Result is null when no row exists and DBNull when the row's column is NULL. Both
            // give the default.
            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = cMELRADEX.MELRADEX_StringFromObj(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg($"Returning value={RetVal}");
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets an int value from the database. If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public int ControlValueGet(string ItemName, int DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         int                  RetVal = 0;
         int                  Lvl = 0;
         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            object               Result = null;
            ExecutePreparedCmd(m_SQLGetInt, ref m_CmdSQLGetInt, ref m_CmdOleGetInt, 60, [ItemName], ["@ItemName"], ref Result);

            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = Convert.ToInt32(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + RetVal.ToString());
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a Boolean value from the database. If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public bool ControlValueGet(string ItemName, bool DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         bool                 RetVal = false;
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);

            object   Result = null;
            // Boolean settings share IntegerValue with int settings: 0 reads as false and any
            // other number as true.
            ExecutePreparedCmd(m_SQLGetInt, ref m_CmdSQLGetInt, ref m_CmdOleGetInt, 60, [ItemName], ["@ItemName"], ref Result);

            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = Convert.ToBoolean(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + RetVal.ToString());
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a Date value from the database. If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public DateTime ControlValueGet(string ItemName, DateTime DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         DateTime             RetVal = new();
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);

            object   Result = null;
            ExecutePreparedCmd(m_SQLGetDate, ref m_CmdSQLGetDate, ref m_CmdOleGetDate, 60, [ItemName], ["@ItemName"], ref Result);

            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = Convert.ToDateTime(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + RetVal.ToString());
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a Double value from the database. If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public double ControlValueGet(string ItemName, double DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         double               RetVal = 0.0;
         int                  Lvl = 0;
         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            object   Result = null;
            ExecuteCmd(m_SQLGetFloat, CommandType.Text, 60, [ItemName], ["@ItemName"], ref Result);

            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = Convert.ToDouble(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + RetVal.ToString());
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a decimal value from the database. If the ItemName is not found, returns
      // the DefaultValue.
      //*********************************************************************************
      public decimal ControlValueGet(string ItemName, decimal DefaultValue)
      {
         string               function = $"{ModuleName}.ControlValueGet";
         decimal              RetVal = 0;
         int                  Lvl = 0;
         try
         {
            LockAdoNet.WaitOne();

            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            object   Result = null;
            ExecutePreparedCmd(m_SQLGetDec, ref m_CmdSQLGetDec, ref m_CmdOleGetDec, 60, [ItemName], ["@ItemName"], ref Result);

            if ((Result == null) || Convert.IsDBNull(Result))
            {
               RetVal = DefaultValue;
            }
            else
            {
               RetVal = Convert.ToDecimal(Result);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + RetVal.ToString());
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a long integer value from the database. If the ItemName is not found,
      // returns the DefaultValue.
      // The long integer value is stored in the database as two integers.
      //*********************************************************************************
      public long ControlValueGet(string ItemName, long DefaultValue)
      {
         DateTime?            UnusedLastAltered = null;
         return ControlValueGet(ItemName, DefaultValue, ref UnusedLastAltered);
      }

      //*********************************************************************************
      // ControlValueGet
      //
      // Gets a long integer value from the database. If the ItemName is not found,
      // returns the DefaultValue.
      // LastAltered is an optional out parameter that should be near the same time
      // the control value was last updated (if never: MELRADEXBase.DBDateZero is returned).
      // The long integer value is stored in the database as two integers.
      //*********************************************************************************
      public long ControlValueGet(string ItemName, long DefaultValue, ref DateTime? LastAltered)
      {
         string   function = $"{ModuleName}.ControlValueGet";

         long LongValue = 0;
         System.Data.DataTable Tbl = new();
         string SQLCommand = "";
         int Lvl = 0;

         // A null LastAltered is filled in at once, so callers see DBDateZero even if the query
         // throws.
         LastAltered = LastAltered ?? MELRADEXBase.DBDateZero;

         try
         {
            LockAdoNet.WaitOne();

            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            DataTable Init = null;
            // A 64-bit value is split over two columns, IntegerValue and CurrencyValue, which
            // MELRADEX_IntegersToLong joins. Both are read with Convert.ToInt32, so a NULL in either
            // column throws instead of giving the default.
            FillDataTable("SELECT CurrencyValue, IntegerValue, LastAltered FROM SPI_Control WHERE ItemName=@ItemName", ref Init, CommandType.Text, 60, [ItemName], ["@ItemName"], false, Tbl);

            if (Tbl.Rows.Count > 0)      // If a row found, grab the value from the fields.
            {
               LongValue = MELRADEX_IntegersToLong(Convert.ToInt32(Tbl.Rows[0]["IntegerValue"]), Convert.ToInt32(Tbl.Rows[0]["CurrencyValue"]));
               // The first row is used if several rows share an ItemName.
               LastAltered = Convert.ToDateTime(Tbl.Rows[0]["LastAltered"]);
            }
            else                             // No data found.  Stuff the default to what we've passed in.
            {
               LongValue = DefaultValue;
               LastAltered = MELRADEXBase.DBDateZero;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + LongValue.ToString());
            }
         }
         catch (Exception ex)
         {
            // SQLCommand is never assigned, so this log entry always shows an empty SQL string.
            cMELRADEX.MELRADEX_ErrAttach(0, "SQL=" + SQLCommand, false, -1, false, Informational, DBError, ex);
            throw;
         }
         finally
         {
            Tbl?.Dispose();
            Tbl = null;

            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return LongValue;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database.  If the ItemName is not found, inserts a new row.
      // Uses the current name if the NetUserId field is null or empty.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, string NewValue, ref string OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, string NewValue)
      {
         string   OriginalValue = "";
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, string NewValue, ref string OriginalValue, string NetUserId)
      {
         string   function = $"{ModuleName}.ControlValueSet";

         bool                 RetVal = false;
         int                  Rc = 0;
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);

            // NetUserId is defaulted here but never used afterwards; LastUser is always written
            // from MELRADEX_GetLogonId.
            if ((NetUserId??"").Length == 0)
            {
               NetUserId = cMELRADEX.MELRADEX_GetLogonId();
            }

            if (NewValue == null)
               NewValue = "";

            // Values longer than 255 characters are cut to their first 255 before the read and
            // update. For example, a 300-character string is stored as its first 255 characters
            // and the message is logged.
            if ((NewValue??"").Length > 255)
            {
               cMELRADEX.cMELRADEXLog.InsertMsg($"String is too long ({(NewValue??"").Length} bytes) and is being truncated to {255} bytes. ", true, true);
               NewValue = MELRADEXBase.Left(NewValue, 255);
            }

            // Each pass re-reads the row and tries an insert or a conditional update. The loop has
            // no pass limit, and RetryLimit is not used here.
            while (Rc != 1)
            {
               object   Result = null;
               ExecutePreparedCmd(m_SQLGetString, ref m_CmdSQLGetString, ref m_CmdOleGetString, 60, [ItemName], ["@ItemName"], ref Result);

               if (Result == null)
               {
                  Rc = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60,
                     [0M, DBDateZero, 0.0, 0, "", ItemName, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), NewValue],
                     ["@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue"]);
                  // Rc is forced to 1 after the insert so the loop ends on this pass whatever row
                  // count ExecuteCmd reported.
                  Rc = 1;
               }
               else
               {
                  // A NULL StringValue is treated as an empty string for the OriginalValue
                  // comparison and sent as @Original_StringValue; the update's "is null" test
                  // matches the row that really holds NULL.
                  if (Convert.IsDBNull(Result))
                     Result = "";

                  // An empty OriginalValue means the caller is not checking for a concurrent
                  // change. When it is non-empty and differs from the stored value, the current
                  // value is handed back through OriginalValue and the method returns false
                  // without writing.
                  if ((OriginalValue??"").Length > 0 && cMELRADEX.MELRADEX_StringFromObj(Result) != OriginalValue)
                  {
                     OriginalValue = cMELRADEX.MELRADEX_StringFromObj(Result);
                     break;
                  }

                  // The WHERE clause also matches on the value just read, so if another writer
                  // changed the row in between, no row is updated and Rc stays 0. The loop then
                  // reads the row again and retries. An item name held by two rows updates both.
                  Rc = ExecuteCmd(
                     "UPDATE SPI_Control SET StringValue = @StringValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and (StringValue = @Original_StringValue or StringValue is null)", 
                     CommandType.Text, 60,
                     [NewValue, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, cMELRADEX.MELRADEX_StringFromObj(Result)],
                     ["@StringValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_StringValue"]);
               }

               if (Rc > 0)        // Update/insert successful. Done.
               {
                  RetVal = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return RetVal;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database. If the ItemName is not found, inserts a new row.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, int NewValue, ref int OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, int NewValue)
      {
         // int.MinValue tells the worker overload that no original value was supplied, so no
         // concurrency check is made. A caller cannot use int.MinValue itself as a real expected
         // original.
         int   OriginalValue = int.MinValue;
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, int NewValue, ref int OriginalValue, string NetUserId)
      {
         string   function = $"{ModuleName}.ControlValueSet";

         bool                 UpdateOk = false;
         int                  Rc = 0;
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);

            if ((NetUserId??"").Length == 0)
            {
               NetUserId = cMELRADEX.MELRADEX_GetLogonId();
            }

            while (Rc != 1)
            {
               object   Result = null;
               ExecutePreparedCmd(m_SQLGetInt, ref m_CmdSQLGetInt, ref m_CmdOleGetInt, 60, [ItemName], ["@ItemName"], ref Result);

               if (Result == null) // no existing row
               {
                  Rc = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60,
                     [0M, DBDateZero, 0.0, NewValue, "", ItemName, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ""],
                     ["@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue"]);
                  // The insert's row count is ignored; reaching this point always ends the loop as
                  // a success.
                  Rc = 1;
               }
               else
               {
                  // A NULL IntegerValue is compared as 0 and sent as @Original_IntegerValue 0;
                  // m_SQLIncrCtl's "is null" test matches the stored NULL.
                  if (Convert.IsDBNull(Result))
                     Result = 0;

                  // An expected original that no longer matches means someone else changed the
                  // value. The current value is returned through OriginalValue, and the method
                  // returns false.
                  if (OriginalValue != int.MinValue && Convert.ToInt32(Result) != OriginalValue) // If we were supplied with an "Original" value which has since changed,
                  {                                                                              // then give back the original and the current (no update done).
                     OriginalValue = Convert.ToInt32(Result);
                     break;
                  }

                  // When the stored value already equals NewValue, no write is made and the call
                  // counts as a success.
                  if (Convert.ToInt32(Result) == NewValue)
                  {
                     cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString());
                     Rc = 1;
                  }
                  else
                  {
                     // m_SQLIncrCtl updates only when IntegerValue still equals the value just
                     // read. Zero rows affected means a concurrent change, so the loop re-reads
                     // and tries again.
                     Rc = ExecutePreparedCmd(m_SQLIncrCtl, ref m_CmdSQLIncrCtl, ref m_CmdOleIncrCtl, 60,
                        [NewValue, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToInt32(Result)],
                        ["@IntegerValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_IntegerValue"]);
                  }
               }

               if (Rc == 1)        // Update successful. Done.
               {
                  UpdateOk = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return UpdateOk;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database. If the ItemName is not found, inserts a new row.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, bool NewValue, ref bool OriginalValue, string NetUserId)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, NetUserId, false);
      }
      public bool ControlValueSet(string ItemName, bool NewValue, ref bool OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "", false);
      }
      public bool ControlValueSet(string ItemName, bool NewValue)
      {
         bool   OriginalValue = false;
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "", false);
      }
      /// <summary>
      /// The Boolean is stored in IntegerValue as -1 for true and 0 for false. Reading goes through
      /// Convert.ToBoolean, so any non-zero integer reads back as true.
      /// </summary>
      public bool ControlValueSet(string ItemName, bool NewValue, ref bool OriginalValue, string NetUserId, bool TestOrigValue)
      {
         string               function = $"{ModuleName}.ControlValueSet";
         bool                 UpdateOk = false;
         int                  Rc = 0;
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            if (NetUserId == null || NetUserId.Length == 0)
               NetUserId = cMELRADEX.MELRADEX_GetLogonId();

            while (Rc != 1)
            {
               object   Result = null;
               ExecutePreparedCmd(m_SQLGetInt, ref m_CmdSQLGetInt, ref m_CmdOleGetInt, 60, [ItemName], ["@ItemName"], ref Result);

               if (Result == null) // no existing row
               {
                  Rc = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60,
                     [0M, DBDateZero, 0.0, Math.Abs(NewValue?-1:0), "", ItemName, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ""],
                     ["@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue"]);
                  Rc = 1;
               }
               else
               {
                  if (Convert.IsDBNull(Result))
                     Result = false;

                  // Unlike the int and date forms, there is no sentinel value here. Concurrency
                  // checking is switched on only by TestOrigValue, and the shorter overloads pass
                  // false.
                  if (TestOrigValue && (Convert.ToBoolean(Result) != OriginalValue)) // If we were supplied with an "Original" value which has since changed,
                  {                                                                              // then give back the original and the current (no update done).
                     OriginalValue = Convert.ToBoolean(Result);
                     break;
                  }

                  // The comparison is on the Boolean meaning, so any non-zero stored value counts
                  // as equal to true and is not rewritten.
                  if (Convert.ToBoolean(Result) == NewValue)
                  {
                     cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString());
                     Rc = 1;
                  }
                  else
                  {
                     Rc = ExecutePreparedCmd(m_SQLIncrCtl, ref m_CmdSQLIncrCtl, ref m_CmdOleIncrCtl, 60,
                        [Math.Abs(NewValue?-1:0), DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToInt32(Result)],
                        ["@IntegerValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_IntegerValue"]);
                  }
               }

               if (Rc == 1)        // Update successful. Done.
               {
                  UpdateOk = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return UpdateOk;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database. If the ItemName is not found, inserts a new row.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, DateTime NewValue, ref DateTime OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, DateTime NewValue)
      {
         // 1 February 1900 is the sentinel meaning that no original value was supplied. A caller
         // whose real expected original is that date gets no concurrency check.
         DateTime   OriginalValue = new(1900,2,1);
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, DateTime NewValue, ref DateTime OriginalValue, string NetUserId)
      {
         string               function = $"{ModuleName}.ControlValueSet";
         bool                 UpdateOk = false;
         int                  Rc = 0;
         int                  Lvl = 0;

         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            if (NetUserId == null || NetUserId.Length == 0)
               NetUserId = cMELRADEX.MELRADEX_GetLogonId();

            while (Rc != 1)
            {
               object   Result = null;
               ExecutePreparedCmd(m_SQLGetDate, ref m_CmdSQLGetDate, ref m_CmdOleGetDate, 60, [ItemName], ["@ItemName"], ref Result);

               if (Result == null) // no existing row
               {
                  Rc = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60,
                     [0M, NewValue, 0.0, 0, "", ItemName, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ""],
                     ["@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue"]);
                  Rc = 1;
               }
               else
               {
                  // A NULL DateValue is compared as DBDateZero and sent as @Original_DateValue. A
                  // row that really holds NULL is matched by the UPDATE's "is null" test.
                  if (Convert.IsDBNull(Result))
                     Result = DBDateZero;

                  // The comparison is exact to the tick. A stored date that the database rounds
                  // differently from OriginalValue is reported as changed.
                  if (OriginalValue != new DateTime(1900,2,1) && Convert.ToDateTime(Result) != OriginalValue) // If we were supplied with an "Original" value which has since changed,
                  {                                                                              // then give back the original and the current (no update done).
                     OriginalValue = Convert.ToDateTime(Result);
                     break;
                  }

                  if (Convert.ToDateTime(Result) == NewValue)
                  {
                     cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString());
                     Rc = 1;
                  }
                  else
                  {
                     Rc = ExecuteCmd(
                        "UPDATE SPI_Control SET DateValue = @DateValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and (DateValue = @Original_DateValue or DateValue is null)", 
                        CommandType.Text, 60,
                        [NewValue, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToDateTime(Result)],
                        ["@DateValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_DateValue"]);
                  }
               }

               if (Rc == 1)        // Update successful. Done.
               {
                  UpdateOk = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(Lvl);
            LockAdoNet.ReleaseMutex();
         }
         return UpdateOk;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database. If the ItemName is not found, inserts a new row.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, double NewValue, ref double OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, double NewValue)
      {
         // double.MinValue means that no original value was supplied.
         double   OriginalValue = double.MinValue;
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, double NewValue, ref double OriginalValue, string NetUserId)
      {
         string               function = $"{ModuleName}.ControlValueSet";
         bool                 UpdateOk = false;
         int                  Rc = 0;
         int                  Lvl = 0;
         try
         {
            LockAdoNet.WaitOne();
            Lvl = cMELRADEX.MELRADEXEnter(function, Full);
            if (NetUserId == null || NetUserId.Length == 0)
               NetUserId = cMELRADEX.MELRADEX_GetLogonId();

            while (Rc != 1)
            {
               object   Result = null;
               // Unlike the other typed reads, this one goes through ExecuteCmd, so the FloatValue
               // query is not kept as a prepared command.
               ExecuteCmd(m_SQLGetFloat, CommandType.Text, 60, [ItemName], ["@ItemName"], ref Result);

               if (Result == null)  //no existing row
               {
                  Rc = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60,
                     [0M, DBDateZero, NewValue, 0, "", ItemName, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ""],
                     ["@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue"]);
                  Rc = 1;
               }
               else
               {
                  if (Convert.IsDBNull(Result))
                     Result = 0.0;

                  if (OriginalValue != double.MinValue && Convert.ToDouble(Result) != OriginalValue) // If we were supplied with an "Original" value which has since changed,
                  {                                                                              // then give back the original and the current (no update done).
                     OriginalValue = Convert.ToDouble(Result);
                     break;
                  }

                  if (Convert.ToDouble(Result) == NewValue)
                  {
                     cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString());
                     Rc = 1;
                  }
                  else
                  {
                     // The update matches FloatValue by exact equality with the double just read.
                     // It succeeds only if that value comes back from the database unchanged on
                     // the round trip.
                     Rc = ExecuteCmd(
                        "UPDATE SPI_Control SET FloatValue = @FloatValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and (FloatValue = @Original_FloatValue or FloatValue is null)",
                        CommandType.Text, 60,
                        [NewValue, DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToDouble(Result)],
                        ["@FloatValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_FloatValue"]);
                  }
               }

               if (Rc == 1)         // Update successful. Done.
               {
                  UpdateOk = true;
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            MELRADEX_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            // Here the mutex is released before MELRADEXExit, which is the reverse of the order used in
            // the other methods.
            LockAdoNet.ReleaseMutex();
            cMELRADEX.MELRADEXExit(Lvl);
         }
         return UpdateOk;
      }

      //*********************************************************************************
      // ControlValueSet
      //
      // Sets values in the database. If the ItemName is not found, inserts a new row.
      //*********************************************************************************
      public bool ControlValueSet(string ItemName, decimal NewValue, ref decimal OriginalValue)
      {
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
      public bool ControlValueSet(string ItemName, decimal NewValue)
      {
         // decimal.MinValue means that no original value was supplied.
         decimal    OriginalValue = decimal.MinValue;
         return ControlValueSet(ItemName, NewValue, ref OriginalValue, "");
      }
   }
}
