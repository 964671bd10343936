/*
 * Manages which database an SPIAdoNet instance talks to: SQL Server, chosen whenever SQLDBName is
 * set, or else a Jet file over OLE DB. It builds the matching connection string. The name and
 * pooling setters each feed BuildConnectionString, while the DBConnString setter works the other
 * way, parsing a supplied string back into those fields through ExtractOperand. CloseDB and
 * BuildConnectionString hold LockAdoNet for their whole body, and CloseDB refuses to act while a
 * transaction or an ambient TransactionScope is open. The Load*Parameters helpers add typed input
 * parameters to a command, the Set*ParameterValues helpers later overwrite those values by
 * position, and both log the values when logging is active.
 */
using Microsoft.Data.SqlClient;
using SPICryptoLib;
using LandaRia;
using VallaDex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Reflection;
using System.Text;
using System.Transactions;
using static MELRADEXBaseSource;

namespace IxlaLia;

public partial class SPIAdoNet : IDisposable
{
    /// <summary>
    /// Jet database file path; when it is non-empty and m_SQLServer is false, IsJet is true.
    /// BuildConnectionString uses it only when m_SQLDBName is empty.
    /// </summary>
    private string m_JetPath = "";
    private string m_SQLServerName = "";
    private string m_SQLDBName = "";
    /// <summary>
    /// Holds either the string produced by BuildConnectionString or one assigned verbatim through
    /// DBConnString; ConnectionPooling rebuilds only when this is non-empty.
    /// </summary>
    private string m_DBConnString = "";
    /// <summary>
    /// Used as a stack: SQLTransaction returns the last element, so the newest transaction sits at
    /// the end of the list.
    /// </summary>
    private List<SqlTransaction> m_SQLTransaction = new List<SqlTransaction>();
    private Stack<OleDbTransaction> m_OLETransaction = new Stack<OleDbTransaction>();
    private Stack<TransactionScope> m_TransactionScope = new Stack<TransactionScope>();
    /// <summary>
    /// Stays at -1 while no transaction is open; CloseDB refuses to close at any value of zero or
    /// more.
    /// </summary>
    private int m_TransNestIndex = -1;
    private bool m_AllowTruncate = true;
    /// <summary>
    /// Taken by CloseDB and BuildConnectionString around their work and released in their finally
    /// blocks.
    /// </summary>
    public MELRADEXMutexTraced LockAdoNet = new MELRADEXMutexTraced("LockAdoNet", false);
    private StringBuilder m_StmtCache = new StringBuilder();
    private string m_DBInfoFileName = "SPIAdoNet.xml";

    /// <summary>
    /// Deadline for the next full Jet release in CloseDB. Each full release moves it fifteen
    /// minutes past that moment, so a plain close after the deadline also disposes the connection
    /// and releases the pool.
    /// </summary>
    private DateTime CloseDB_NextJetFullClose = DateTime.UtcNow.AddMinutes(15);
    /// <summary>
    /// Failover partner that goes into the SQL connection string; the DBConnString setter fills it,
    /// and BuildConnectionString fills it when a local alias is rewritten.
    /// </summary>
    private string _SQLFailoverPartner = "";

    /// <summary>The SqlTransaction that commands join, or null when none is open.</summary>
    public SqlTransaction SQLTransaction => m_SQLTransaction.Count > 0 ? m_SQLTransaction[m_SQLTransaction.Count - 1] : null;

    /// <summary>The innermost open OleDbTransaction, or null when none is open.</summary>
    public OleDbTransaction OLETransaction => m_OLETransaction.Count > 0 ? m_OLETransaction.Peek() : null;

    public SPIAdoNet(MELRADEXBase clsSPI)
    {
        // Keeps the MELRADEXBase reference that the rest of the class logs through, then creates
        // the SPICrypto helper. Any failure is attached and rethrown, and the trace is exited in
        // finally either way.
        cMELRADEX = clsSPI;
        int SPILogIndent = 0;
        try
        {
            SPILogIndent = cMELRADEX.MELRADEXEnter("SPIAdoNet." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.DebugWARN);
            cMELRADEX.TraceDLLVersion();
            g_cCrypto = new SPICrypto(cMELRADEX);
            MELRADEX_MsgToken(13894946418987524481ul, true);
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); throw; }
        finally { cMELRADEX.MELRADEXExit(SPILogIndent); }
    }

    // SPI-* PUBLIC METHODS

    // ' BASIC DATA ACCESS METHODS

    public void CloseDB(bool ReleaseConnection = false)
    {
        // Closes the active connection under LockAdoNet. Errors are attached and swallowed, not
        // rethrown. The finally block releases the mutex and exits the trace even on the early
        // returns below.
        int SPILogIndent = 0;
        try
        {
            LockAdoNet.WaitOne();
            SPILogIndent = cMELRADEX.MELRADEXEnter("SPIAdoNet.CloseDB", MELRADEXBase.EnterExitTraceLevels.DebugWARN);
            // An open transaction depends on this connection, so the close is logged and skipped,
            // and the thread record at the end is left untouched.
            if (m_TransNestIndex >= 0) { cMELRADEX.cMELRADEXLog.InsertMsg("Close request ignored because a transaction is active. ", true, true); return; }
            // Scope support is switched off whenever IsSqlServer2005 is false, which also lets the
            // next check pass.
            if (!IsSqlServer2005) { m_UseTransactionScope = false; }
            // With scopes in use, an ambient Transaction.Current means the connection may be
            // enlisted in it, so the close is skipped.
            if (m_UseTransactionScope && Transaction.Current != null) { cMELRADEX.cMELRADEXLog.InsertMsg("Close request ignored because a TransactionScope is active. ", true, true); return; }
            if (m_SQLServer)
            {
                if (SQLDBConnection != null)
                {
                    // The state is logged only when it is not Open, which records closes on a
                    // connection that is already closed or broken.
                    if (cMELRADEX.cMELRADEXLog.LogIsActive && SQLDBConnection.State != ConnectionState.Open) { cMELRADEX.cMELRADEXLog.InsertMsg("Before attempting close, SQLDBConnection.State=" + SQLDBConnection.State, true, true); }
                    SQLDBConnection.Close();
                    cMELRADEX.cMELRADEXLog.InsertMsg("Connection closed successfully. ", true, true);
                    // Without ReleaseConnection the SqlConnection object is kept for reopening.
                    // Releasing it also clears prepared commands, which belong to the connection
                    // being disposed.
                    if (ReleaseConnection)
                    {
                        ClearPreparedCmds();
                        // Setting the field to null makes the null check above skip this
                        // connection on later closes.
                        SQLDBConnection.Dispose(); SQLDBConnection = null;
                        cMELRADEX.cMELRADEXLog.InsertMsg("Connection disposed. ", true, true);
                    }
                }
            }
            else
            {
                if (OleDBConnection != null)
                {
                    if (cMELRADEX.cMELRADEXLog.LogIsActive && OleDBConnection.State != ConnectionState.Open) { cMELRADEX.cMELRADEXLog.InsertMsg("Before attempting close, OleDBConnection.State=" + OleDBConnection.State, true, true); }
                    OleDBConnection.Close();
                    cMELRADEX.cMELRADEXLog.InsertMsg("Connection closed successfully. ", true, true);
                    // A Jet connection gets a full release either on request or once
                    // CloseDB_NextJetFullClose has passed. For example, a close sixteen minutes
                    // after the last full release disposes the connection even with
                    // ReleaseConnection false.
                    if (ReleaseConnection || DateTime.UtcNow >= CloseDB_NextJetFullClose)
                    {
                        CloseDB_NextJetFullClose = DateTime.UtcNow.AddMinutes(15);
                        ClearPreparedCmds();
                        OleDBConnection.Dispose(); OleDBConnection = null;
                        cMELRADEX.cMELRADEXLog.InsertMsg("Connection disposed. ", true, true);
                        // Releases the OLE DB object pool and forces a garbage collection, so the
                        // disposed pooled objects are collected at once.
                        OleDbConnection.ReleaseObjectPool();
                        GC.Collect();
                        cMELRADEX.cMELRADEXLog.InsertMsg("Connection pool released. ", true, true);
                    }
                }
            }
            // Reached only when the close actually ran; it clears the record of which thread owned
            // the connection.
            m_ConnectionThreadId = 0;
            m_ConnectionThreadName = "";
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); }
        finally { cMELRADEX.MELRADEXExit(SPILogIndent); LockAdoNet.ReleaseMutex(); }
    }

    private void BuildConnectionString()
    {
        // Rebuilds m_DBConnString and m_SQLServer from the name fields. A non-empty m_SQLDBName
        // gives a SQL Server string, otherwise a non-empty m_JetPath gives a Jet string, and
        // otherwise the string is empty. Called from each name setter and from ConnectionPooling.
        try
        {
            LockAdoNet.WaitOne();
            // Prepared commands are dropped first on every rebuild, even when no value has
            // changed.
            ClearPreparedCmds();
            // An empty server name defaults to this computer's name; this runs even when the
            // target turns out to be Jet.
            if (string.IsNullOrEmpty(m_SQLServerName)) { m_SQLServerName = cMELRADEX.MELRADEX_GetComputerName(); }

            // Splits at the first backslash into a host and an optional instance. Lowercasing
            // applies to both parts, so "(Local)\SQLExpress" becomes the computer name followed by
            // "\sqlexpress".
            string[] ServerParts = m_SQLServerName.ToLower().Split(new char[] { '\\' }, 2);
            if (ServerParts[0] == "." || ServerParts[0] == "local" || ServerParts[0] == "(local)" || ServerParts[0] == "localhost" || ServerParts[0] == "(localhost)")
            {
                if (ServerParts.Length == 1) { m_SQLServerName = cMELRADEX.MELRADEX_GetComputerName(); }
                else { m_SQLServerName = cMELRADEX.MELRADEX_GetComputerName() + "\\" + ServerParts[1]; }
            }

            // Applies the same alias rewrite to the failover partner. Only a local alias writes
            // _SQLFailoverPartner here; any other value leaves the field as it was, and that field
            // is what FailoverPartner receives.
            if (!string.IsNullOrEmpty(SQLFailoverPartner))
            {
                ServerParts = SQLFailoverPartner.ToLower().Split(new char[] { '\\' }, 2);
                if (ServerParts[0] == "." || ServerParts[0] == "local" || ServerParts[0] == "(local)" || ServerParts[0] == "localhost" || ServerParts[0] == "(localhost)")
                {
                    if (ServerParts.Length == 1) { _SQLFailoverPartner = cMELRADEX.MELRADEX_GetComputerName(); }
                    else { _SQLFailoverPartner = cMELRADEX.MELRADEX_GetComputerName() + "\\" + ServerParts[1]; }
                }
            }

            // SQL Server takes precedence: if SQLDBName and JetPath are both set, the Jet path is
            // ignored.
            if (!string.IsNullOrEmpty(m_SQLDBName))
            {
                m_SQLServer = true;
                var SQLConnStringBuilder = new SqlConnectionStringBuilder();
                SQLConnStringBuilder.DataSource = m_SQLServerName;
                SQLConnStringBuilder.FailoverPartner = _SQLFailoverPartner;
                SQLConnStringBuilder.InitialCatalog = m_SQLDBName;
                // MultipleActiveResultSets allows several readers to be open on one connection at
                // the same time.
                SQLConnStringBuilder.MultipleActiveResultSets = true;
                // Without Register1 the connection uses Windows integrated security. Otherwise
                // Register1 and Register2 pass through SPICrypto.Symmetric.TranslateFrom, with
                // arguments 1 and 2, and become the user ID and password.
                if (string.IsNullOrEmpty(Register1))
                {
                    SQLConnStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    SQLConnStringBuilder.UserID = SPICrypto.Symmetric.TranslateFrom(Register1, 1);
                    SQLConnStringBuilder.Password = SPICrypto.Symmetric.TranslateFrom(Register2, 2);
                }

                // Pooling is set only when it is turned off; otherwise the builder's default
                // stays.
                if (m_NoConnPooling) { SQLConnStringBuilder.Pooling = false; }
                m_DBConnString = SQLConnStringBuilder.ConnectionString;
                return;
            }

            // Builds the Jet connection string from the path. The OLE DB Services setting is
            // appended only when pooling is off.
            if (!string.IsNullOrEmpty(m_JetPath))
            {
                m_SQLServer = false;
                m_DBConnString = "Provider=Microsoft.Jet.OLEDB.4.0;";
                m_DBConnString = m_DBConnString + "Data Source=" + m_JetPath + ";";
                if (m_NoConnPooling)
                {
                    m_DBConnString += "OLE DB Services = -4;";
                    return;
                }
            }
            else
            {
                // With neither name set, the string is emptied and the instance is neither SQL
                // Server nor Jet.
                m_SQLServer = false;
                m_DBConnString = "";
            }
        }
        finally { LockAdoNet.ReleaseMutex(); }
    }

    private void LoadSQLParameters(SqlCommand SQLCommand, object[] Params, string[] ParamNames)
    {
        // Overload with no source columns, so each parameter gets its value directly.
        LoadSQLParameters(SQLCommand, Params, ParamNames, null);
    }

    private void LoadSQLParameters(SqlCommand SQLCommand, object[] Params, string[] ParamNames, string[] ParamSrcColumn)
    {
        // Appends one input SqlParameter per element of Params, typed from the element's runtime
        // type, then logs all of the command's parameters. Each element must be non-null, because
        // GetType is called on it. DBNull.Value falls to the default branch and is rejected.
        try
        {
            int i = 0;
            SqlParameter prm = null;
            if (Params is not null)
            {
                for (i = Params.GetLowerBound(0); i <= Params.GetUpperBound(0); i++)
                {
                    prm = new SqlParameter();
                    // Names come from ParamNames by index, with "@" added if missing. A short list
                    // or a blank entry gives "@Param" plus the index; for example, names {"Id"}
                    // with two values give "@Id" and "@Param1".
                    if (ParamNames is not null && i < ParamNames.GetUpperBound(0) + 1 && !string.IsNullOrEmpty(ParamNames[i]))
                    {
                        prm.ParameterName = ParamNames[i];
                        if (!prm.ParameterName.StartsWith("@")) { prm.ParameterName = "@" + prm.ParameterName; }
                    }
                    else { prm.ParameterName = "@Param" + i.ToString(); }

                    var ParamType = Params[i].GetType();
                    switch (Type.GetTypeCode(ParamType))
                    {
                        case TypeCode.Int32:
                            {
                                prm.DbType = DbType.Int32;
                                break;
                            }

                        case TypeCode.Int16:
                            {
                                prm.DbType = DbType.Int16;
                                break;
                            }

                        case TypeCode.DateTime:
                            {
                                prm.DbType = DbType.DateTime;
                                break;
                            }

                        case TypeCode.Single:
                            {
                                prm.DbType = DbType.Single;
                                break;
                            }

                        case TypeCode.Double:
                            {
                                prm.DbType = DbType.Double;
                                break;
                            }

                        // Int64 and Decimal both map to DbType.Currency.
                        case TypeCode.Int64:
                        case TypeCode.Decimal:
                            {
                                prm.DbType = DbType.Currency;
                                break;
                            }

                        case TypeCode.String:
                            {
                                prm.DbType = DbType.String;
                                // Strings get a fixed size from MaxTextLengthNum: 4000 on version
                                // 9 or later, 2000 on older SQL Server, and 255 otherwise.
                                prm.Size = MaxTextLengthNum();
                                break;
                            }

                        case TypeCode.Boolean:
                            {
                                prm.DbType = DbType.Boolean;
                                break;
                            }

                        case TypeCode.Byte:
                            {
                                prm.DbType = DbType.Byte;
                                break;
                            }

                        default:
                            {
                                // Guid has no TypeCode of its own and arrives here as
                                // TypeCode.Object, so it is checked by type. Any other type
                                // throws, and the catch below attaches and rethrows the error.
                                if (Params[i].GetType() == typeof(Guid))
                                    prm.DbType = DbType.Guid;
                                else
                                    throw new ApplicationException("Unknown variable type parameter=" + ParamType.ToString() + " for parameter=" + i.ToString());

                                break;
                            }
                    }

                    prm.Direction = ParameterDirection.Input;
                    // Without source columns the value is set now. With them, the parameter is
                    // bound to a DataRow column and takes its value from the row when a data
                    // adapter runs the command.
                    if (ParamSrcColumn is null)
                    {
                        prm.Value = Params[i];
                        prm.SourceColumnNullMapping = false;
                    }
                    else
                    {
                        prm.SourceColumnNullMapping = true;
                        // An entry of the form "Name Version" splits at its first space; for
                        // example, "Price Original" gives column Price read from the Original row
                        // version. An unknown version word leaves SourceVersion at its default.
                        // The test j > 0 means a leading space does not count as a split.
                        var j = ParamSrcColumn[i].IndexOf(" ");
                        if (j > 0)
                        {
                            var SourceColumnName = ParamSrcColumn[i].Substring(0, j);
                            var SourceColumnVersion = ParamSrcColumn[i].Substring(j + 1);
                            prm.SourceColumn = SourceColumnName;
                            switch (SourceColumnVersion ?? "")
                            {
                                case "Original":
                                    {
                                        prm.SourceVersion = DataRowVersion.Original;
                                        break;
                                    }

                                case "Current":
                                    {
                                        prm.SourceVersion = DataRowVersion.Current;
                                        break;
                                    }

                                case "Default":
                                    {
                                        prm.SourceVersion = DataRowVersion.Default;
                                        break;
                                    }

                                case "Proposed":
                                    {
                                        prm.SourceVersion = DataRowVersion.Proposed;
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            // With no space, the whole entry is the column name and the Current
                            // version is used.
                            prm.SourceColumn = ParamSrcColumn[i];
                            prm.SourceVersion = DataRowVersion.Current;
                        }
                    }

                    SQLCommand.Parameters.Add(prm);
                }
            }

            // Logs in the form @Id="5", @Param1="x", including any parameters already on the
            // command before this call. The Count check guarantees the trailing ", " exists to be
            // removed.
            if (SQLCommand.Parameters.Count > 0 && cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                StringBuilder LogParms = new StringBuilder(512);
                foreach (SqlParameter LogParm in SQLCommand.Parameters)
                {
                    prm = LogParm;
                    LogParms.AppendFormat("{0}=\"{1}\", ", LogParm.ParameterName, cMELRADEX.MELRADEX_StringFromObj(LogParm.Value));
                }

                LogParms.Remove(LogParms.Length - 2, 2);
                cMELRADEX.cMELRADEXLog.InsertMsg(LogParms.ToString(), false, true);
            }
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); throw; }
    }

    private void SetSQLParameterValues(SqlCommand SQLCommand, object[] Params)
    {
        // Overwrites the values of parameters already on the command, by position: Params[0] goes
        // to Parameters[0], and so on. Params must not be longer than the parameter collection.
        // Names and types stay as loaded.
        try
        {
            int i = 0;
            if (Params is not null)
            {
                for (i = Params.GetLowerBound(0); i <= Params.GetUpperBound(0); i++)
                {
                    SQLCommand.Parameters[i].Value = Params[i];
                }
            }

            // Logs only the values, as Parameters=("5","x"), after removing the last trailing
            // comma.
            if (SQLCommand.Parameters.Count > 0 && cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                StringBuilder LogParms = new StringBuilder(512);
                LogParms.Append("Parameters=(");
                foreach (SqlParameter parm in SQLCommand.Parameters)
                {
                    LogParms.Append("\"");
                    LogParms.Append(cMELRADEX.MELRADEX_StringFromObj(parm.Value));
                    LogParms.Append("\",");
                }

                LogParms.Remove(LogParms.Length - 1, 1);
                LogParms.Append(")");
                cMELRADEX.cMELRADEXLog.InsertMsg(LogParms.ToString(), false, true);
            }
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); throw; }
    }

    private void SetOleParameterValues(OleDbCommand OleCommand, object[] Params)
    {
        // Same positional overwrite and log as SetSQLParameterValues, for an OleDbCommand.
        try
        {
            int i = 0;
            if (Params is not null)
            {
                for (i = Params.GetLowerBound(0); i <= Params.GetUpperBound(0); i++)
                {
                    OleCommand.Parameters[i].Value = Params[i];
                }
            }

            if (OleCommand.Parameters.Count > 0 && cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                StringBuilder LogParms = new StringBuilder(512);
                LogParms.Append("Parameters=(");
                foreach (OleDbParameter parm in OleCommand.Parameters)
                {
                    LogParms.Append("\"");
                    LogParms.Append(cMELRADEX.MELRADEX_StringFromObj(parm.Value));
                    LogParms.Append("\",");
                }

                LogParms.Remove(LogParms.Length - 1, 1);
                LogParms.Append(")");
                cMELRADEX.cMELRADEXLog.InsertMsg(LogParms.ToString(), false, true);
            }
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); throw; }
    }

    private void LoadOleParameters(OleDbCommand OleCommand, object[] Params, string[] ParamNames)
    {
        // Overload with no source columns, so values are set directly.
        LoadOleParameters(OleCommand, Params, ParamNames, null);
    }

    private void LoadOleParameters(OleDbCommand OleCommand, object[] Params, string[] ParamNames, string[] ParamSrcColumn)
    {
        // Builds OleDbParameters like LoadSQLParameters, with three differences. A null ParamNames
        // leaves every name unset. An in-range entry is used even when empty, giving just "@".
        // DateTime values are typed through OleDbType.Date. OleDb binds text-command parameters by
        // position, so their order must follow the command text.
        try
        {
            int i = 0;
            OleDbParameter prm = null;
            if (Params is not null)
            {
                for (i = Params.GetLowerBound(0); i <= Params.GetUpperBound(0); i++)
                {
                    prm = new OleDbParameter();
                    if (ParamNames is not null)
                    {
                        if (i < ParamNames.GetUpperBound(0) + 1)
                        {
                            prm.ParameterName = ParamNames[i];
                            if (!prm.ParameterName.StartsWith("@")) { prm.ParameterName = "@" + prm.ParameterName; }
                        }
                        else { prm.ParameterName = "@Param" + i.ToString(); }
                    }

                    var ParamType = Params[i].GetType();
                    switch (Type.GetTypeCode(ParamType))
                    {
                        case TypeCode.Int32:
                            {
                                prm.DbType = DbType.Int32;
                                break;
                            }

                        case TypeCode.Int16:
                            {
                                prm.DbType = DbType.Int16;
                                break;
                            }

                        case TypeCode.DateTime:
                            {
                                prm.OleDbType = OleDbType.Date;
                                break;
                            }

                        case TypeCode.Single:
                            {
                                prm.DbType = DbType.Single;
                                break;
                            }

                        case TypeCode.Double:
                            {
                                prm.DbType = DbType.Double;
                                break;
                            }

                        case TypeCode.Int64:
                        case TypeCode.Decimal:
                            {
                                prm.DbType = DbType.Currency;
                                break;
                            }

                        case TypeCode.String:
                            {
                                prm.DbType = DbType.String;
                                prm.Size = MaxTextLengthNum();
                                break;
                            }

                        case TypeCode.Boolean:
                            {
                                prm.DbType = DbType.Boolean;
                                break;
                            }

                        case TypeCode.Byte:
                            {
                                prm.DbType = DbType.Byte;
                                break;
                            }

                        default:
                            {
                                if (Params[i].GetType() == typeof(Guid))
                                    prm.DbType = DbType.Guid;
                                else
                                    throw new ApplicationException("Unknown variable type parameter=" + ParamType.ToString() + " for parameter=" + i.ToString());

                                break;
                            }
                    }

                    prm.Direction = ParameterDirection.Input;
                    // Same source-column handling as LoadSQLParameters: a direct value, or a
                    // column binding with an optional row version after a space.
                    if (ParamSrcColumn is null)
                    {
                        prm.Value = Params[i];
                        prm.SourceColumnNullMapping = false;
                    }
                    else
                    {
                        prm.SourceColumnNullMapping = true;
                        var j = ParamSrcColumn[i].IndexOf(" ");
                        if (j > 0)
                        {
                            var SourceColumnName = ParamSrcColumn[i].Substring(0, j);
                            var SourceColumnVersion = ParamSrcColumn[i].Substring(j + 1);
                            prm.SourceColumn = SourceColumnName;
                            switch (SourceColumnVersion ?? "")
                            {
                                case "Original":
                                    {
                                        prm.SourceVersion = DataRowVersion.Original;
                                        break;
                                    }

                                case "Current":
                                    {
                                        prm.SourceVersion = DataRowVersion.Current;
                                        break;
                                    }

                                case "Default":
                                    {
                                        prm.SourceVersion = DataRowVersion.Default;
                                        break;
                                    }

                                case "Proposed":
                                    {
                                        prm.SourceVersion = DataRowVersion.Proposed;
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            prm.SourceColumn = ParamSrcColumn[i];
                            prm.SourceVersion = DataRowVersion.Current;
                        }
                    }

                    OleCommand.Parameters.Add(prm);
                }
            }

            // Logs name and value pairs the same way as the SQL variant.
            if (OleCommand.Parameters.Count > 0 && cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                StringBuilder LogParms = new StringBuilder(512);
                foreach (OleDbParameter LogParm in OleCommand.Parameters)
                {
                    prm = LogParm;
                    LogParms.AppendFormat("{0}=\"{1}\", ", LogParm.ParameterName, cMELRADEX.MELRADEX_StringFromObj(LogParm.Value));
                }

                LogParms.Remove(LogParms.Length - 2, 2);
                cMELRADEX.cMELRADEXLog.InsertMsg(LogParms.ToString(), false, true);
            }
        }
        catch (Exception e) { MELRADEX_AssertErrAttach(e); throw; }
    }

    // ' BACKWARDS COMPATIBLE PROPERTIES

    // ' "Microsoft.Jet.OLEDB.4.0;Data Source=" & JetPath
    public string JetPath
    {
        get
        {
            return m_JetPath;
        }

        set
        {
            // Null is stored as empty. The change is logged only when the value differs, but the
            // connection string is rebuilt on every assignment.
            value ??= "";
            if (!value.Equals(m_JetPath))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPIAdoNet Set JetPath={0}", value), true, true);
                }

                m_JetPath = value;
            }

            BuildConnectionString();
        }
    }

    public string SQLDBName
    {
        get
        {
            return m_SQLDBName;
        }

        set
        {
            // Same handling as JetPath; any non-empty value here makes the rebuild produce a SQL
            // Server string.
            value ??= "";
            if (!value.Equals(m_SQLDBName))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPIAdoNet Set SQLDBName={0}", value), true, true);
                }

                m_SQLDBName = value;
            }

            BuildConnectionString();
        }
    }

    public string SQLServerName
    {
        get
        {
            return m_SQLServerName;
        }

        set
        {
            // Same handling as JetPath; an empty name or a local alias is replaced by the computer
            // name during the rebuild.
            value ??= "";
            if (!value.Equals(m_SQLServerName))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPIAdoNet Set SQLServerName={0}", value), true, true);
                }

                m_SQLServerName = value;
            }

            BuildConnectionString();
        }
    }

    /// <summary>
    /// Read by BuildConnectionString: an empty Register1 selects integrated security, otherwise
    /// both are translated into the login. Setting them does not rebuild the string by itself.
    /// </summary>
    public string Register1 { get; set; }
    public string Register2 { get; set; }

    public bool ConnectionPooling
    {
        get
        {
            // Stored inverted in m_NoConnPooling.
            return !m_NoConnPooling;
        }

        set
        {
            m_NoConnPooling = !value;
            // Rebuilds only when a string exists. A string set through DBConnString is then
            // replaced by one built from the parsed fields.
            if (!string.IsNullOrEmpty(m_DBConnString))
                BuildConnectionString();
        }
    }

    public string DBConnString
    {
        get
        {
            return m_DBConnString;
        }

        set
        {
            // A new string clears every parsed field and m_NoConnPooling, then refills them from
            // the string itself. The string is kept verbatim rather than rebuilt, and Register1
            // and Register2 are left as they were.
            if (value != m_DBConnString)
            {
                m_DBConnString = value;
                m_SQLServer = false;
                m_JetPath = "";
                m_SQLDBName = "";
                m_SQLServerName = "";
                _SQLFailoverPartner = "";
                m_NoConnPooling = false;
                // The kind of database is chosen by the first matching marker: the Jet provider
                // name, then "Database=", then "initial catalog=", all matched without regard to
                // case. Adding 1 to IndexOf makes "greater than 0" mean found.
                if ((m_DBConnString ?? "").IndexOf("Provider=Microsoft.Jet.OLEDB.4.0", StringComparison.OrdinalIgnoreCase) + 1 > 0)
                {
                    m_JetPath = ExtractOperand(ref m_DBConnString, "Data Source");
                }
                else if ((m_DBConnString ?? "").IndexOf("Database=", StringComparison.OrdinalIgnoreCase) + 1 > 0)
                {
                    // This branch sets only the database name, so SQLServerName stays empty.
                    m_SQLServer = true;
                    m_SQLDBName = ExtractOperand(ref m_DBConnString, "Database");
                    // ' Not providing Register1 or Register2 values
                }
                else if ((m_DBConnString ?? "").IndexOf("initial catalog=", StringComparison.OrdinalIgnoreCase) + 1 > 0)
                {
                    m_SQLServer = true;
                    m_SQLDBName = ExtractOperand(ref m_DBConnString, "initial catalog");
                    m_SQLServerName = ExtractOperand(ref m_DBConnString, "Data Source");
                    // "Server" is tried when no "Data Source" pair is found.
                    if (string.IsNullOrEmpty(m_SQLServerName)) { m_SQLServerName = ExtractOperand(ref m_DBConnString, "Server"); }
                }

                // The failover partner is extracted for every kind of string; when absent, it
                // becomes an empty string.
                _SQLFailoverPartner = ExtractOperand(ref m_DBConnString, "Failover Partner");
            }

            return;
        }
    }

    private string ExtractOperand(ref string FullString, string Keyword, bool RemoveOperand = false)
    {
        // Returns the value of a "Keyword=value" pair, or an empty string when the pair is absent.
        // The keyword match ignores case, but the returned value keeps its case. A pair matches
        // only at the start or right after a ';', with '=' directly after the keyword.
        string ExtractOperandRet = default;
        int i = 0;
        int j = 0;
        string FullString2 = null;
        ExtractOperandRet = "";
        // A leading ';' makes the first pair match like the rest. The opening quote of Extended
        // Properties becomes a ';', so the first pair inside that quoted value can be found too.
        FullString2 = ";" + FullString.Replace("Extended Properties=\"", "Extended Properties=;");
        // Positions i and j are kept one-based by the +1 on IndexOf, so 0 means not found.
        i = (FullString2 ?? "").ToLower().IndexOf(";" + (Keyword ?? "").ToLower() + "=") + 1;
        if (i != 0)
        {
            // Trace with ";Data Source=data.mdb;Provider=X" and keyword "Data Source": i is 1,
            // then 1 + 11 + 2 = 14, the first character of the value. The next ';' gives j = 22,
            // so Mid reads j - i = 8 characters, "data.mdb".
            i = i + (Keyword ?? "").Length + 2;
            j = (FullString2 ?? "").IndexOf(";", i - 1) + 1;
            // With no later ';', the value runs to the end of the string.
            if (j == 0) { j = (FullString2 ?? "").Length + 1; }

            ExtractOperandRet = MELRADEXBase.Mid(FullString2, i, j - i);
            if (RemoveOperand)
            {
                i = i - (Keyword ?? "").Length - 1;
                FullString2 = FullString2.Substring(0, i) + FullString2.Substring(j);
                FullString = MELRADEXBase.Mid(FullString2, 2);
            }
        }

        return ExtractOperandRet;
    }

    public string DatabaseName
    {
        get
        {
            string DatabaseNameRet = default;
            // For SQL Server this is the database name. For Jet it is the file name from JetPath
            // with its last four characters removed, so "Sales.mdb" gives "Sales".
            if (m_SQLServer)
            {
                DatabaseNameRet = m_SQLDBName;
            }
            else
            {
                var DatabaseNameRetTemp = cMELRADEX.MELRADEX_GetFileFromPath(m_JetPath);
                DatabaseNameRet = MELRADEXBase.Left(DatabaseNameRetTemp, (DatabaseNameRetTemp ?? "").Length - 4);
            }

            return DatabaseNameRet;
        }
    }

    public string DatabasePath
    {
        get
        {
            string DatabasePathRet = default;
            if (m_SQLServer)
            {
                // SQL Server returns message 2046 filled with the database name as {0} and the
                // server name as {1}; Jet returns the path itself.
                DatabasePathRet = string.Format(MELRADEX_Msg(2046), m_SQLDBName, m_SQLServerName);
            }
            else
            {
                DatabasePathRet = m_JetPath;
            }

            return DatabasePathRet;
        }
    }

    public string LockPath
    {
        get
        {
            string LockPathRet = default;
            // For SQL Server the lock folder is the "LockFolder" control value, defaulting to
            // DBInfoFolder, with a trailing backslash. The folder is created if missing, and a
            // failure to create it is reported but not thrown. Jet uses the folder of the database
            // file, taken from the UNC form of JetPath.
            if (m_SQLServer)
            {
                LockPathRet = DBInfoFolder;
                LockPathRet = cMELRADEX.MELRADEX_BackslashAtEnd(ControlValueGet("LockFolder", LockPathRet), @"\");
                if (!Directory.Exists(LockPathRet))
                {
                    try
                    {
                        Directory.CreateDirectory(LockPathRet);
                    }
                    catch (Exception e) { MELRADEX_AssertErrAttach(e); }
                }
            }
            else
            {
                using (SPIBaseW cSPIW = new SPIBaseW(cMELRADEX))
                    LockPathRet = cMELRADEX.MELRADEX_GetDirFromPath(cSPIW.SPI_UNCPath(m_JetPath), true);
            }

            return LockPathRet;
        }
    }

    public bool IsJet
    {
        get
        {
            // A Jet path alone is not enough: m_SQLServer must also be false, which after
            // BuildConnectionString holds only when no SQL database name is set.
            return !string.IsNullOrEmpty(m_JetPath) && !m_SQLServer;
        }
    }

    public bool IsSqlServer
    {
        get
        {
            return m_SQLServer;
        }
    }

    public bool IsSqlServer2005
    {
        get
        {
            // True for an m_SqlVersionNum of 9 or more; CloseDB and both MaxTextLength methods key
            // off this same threshold.
            return m_SqlVersionNum >= 9;
        }
    }

    public string MaxTextLength(bool AsIndex = false)
    {
        string MaxTextLengthRet = default;
        // The version test comes before the server test, and AsIndex is ignored for Jet. Version 9
        // or later gives "400" or "Max", older SQL Server gives "400" or "2000", and Jet always
        // gives "255".
        if (m_SqlVersionNum >= 9)
        {
            if (AsIndex)
            {
                MaxTextLengthRet = "400";
            }
            else
            {
                MaxTextLengthRet = "Max";
            }
        }
        else if (m_SQLServer)
        {
            if (AsIndex)
            {
                MaxTextLengthRet = "400";
            }
            else
            {
                MaxTextLengthRet = "2000";
            }
        }
        else
        {
            MaxTextLengthRet = "255";
        }

        return MaxTextLengthRet;
    }

    public int MaxTextLengthNum(bool AsIndex = false)
    {
        int MaxTextLengthNumRet = default;
        // Numeric counterpart of MaxTextLength, used for string parameter sizes; where
        // MaxTextLength returns "Max", this returns 4000.
        if (m_SqlVersionNum >= 9)
        {
            if (AsIndex)
            {
                MaxTextLengthNumRet = 400;
            }
            else
            {
                MaxTextLengthNumRet = 4000;
            }
        }
        else if (m_SQLServer)
        {
            if (AsIndex)
            {
                MaxTextLengthNumRet = 400;
            }
            else
            {
                MaxTextLengthNumRet = 2000;
            }
        }
        else
        {
            MaxTextLengthNumRet = 255;
        }

        return MaxTextLengthNumRet;
    }

    public int OpenDatabase(string ConnectionString, ref bool DBOpened)
    {
        // Each short overload passes true as the third argument to the full overload.
        return OpenDatabase(ConnectionString, ref DBOpened, true);
    }

    public int OpenDatabase(string ConnectionString)
    {
        // DBOpened is a local here, so the caller never sees whether the database was opened.
        bool DBOpened = false;
        return OpenDatabase(ConnectionString, ref DBOpened, true);
    }

    public int OpenDatabase()
    {
        bool DBOpened = false;
        // Passes an empty connection string together with a local DBOpened flag.
        return OpenDatabase("", ref DBOpened, true);
    }
}
