/*
 * Reads, sets and hands out values in rows of the SPI_Control table keyed by ItemName, and
 * provides the FillDataTable overloads that fill a DataTable from a query. Each control method
 * waits on the LockAdoNet mutex and opens a trace scope, and releases both in finally, so callers
 * waiting on the same LockAdoNet run one at a time through the shared prepared-command fields.
 * Each control method reads the current value, inserts a row when the read gives null, and
 * otherwise updates with a WHERE on the value it read. A result below 1 from that update makes the
 * loop read again. Errors are attached with MELRADEX_AssertErrAttach and rethrown, and the
 * FillDataTable overloads only supply defaults and forward.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using System.Transactions;
using static MELRADEXBaseSource;

namespace IxlaLia
{
    /// <summary>
    /// Control table functions and functions to fill a DataTable.
    /// </summary>
    public partial class SPIAdoNet : IDisposable
    {
        #region " New methods using standard classes "

        #region " Control Functions "

        #region " ControlValueSet-Decimal "

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="NewValue"></param>
        /// <param name="OriginalValue">IF this value is not decimal.MinValue, the update will occur only if the existing value is the same as this one.</param>
        /// <returns></returns>
        /// <remarks></remarks>
        public bool ControlValueSet(string ItemName, decimal NewValue, ref decimal OriginalValue, string NetUserId)
        {
            // Returns true when the row ends up holding NewValue, whether by insert, by update or
            // because it already held it. It returns false only when OriginalValue was given and
            // the stored value differed; OriginalValue then comes back holding the stored value so
            // the caller can retry with it. Example: stored 5, OriginalValue 4, NewValue 7 gives
            // false and OriginalValue 5.
            bool rv = false;
            int cmdResult = 0;
            int enter = 0;
            try
            {
                // Held until finally. The m_Cmd fields passed by ref below belong to the instance
                // and are shared with the other control methods, so ExecutePreparedCmd may set
                // them. Each wait is matched by one ReleaseMutex in finally.
                LockAdoNet.WaitOne();
                enter = cMELRADEX.MELRADEXEnter("SPIAdoNet.ControlValueSet", LandaRia.MELRADEXBase.EnterExitTraceLevels.Method);
                if (string.IsNullOrEmpty(NetUserId))
                {
                    NetUserId = cMELRADEX.MELRADEX_GetLogonId();
                }

                do
                {

                    object value = null;
                    // Reads the stored CurrencyValue for ItemName. A null value is taken as no row
                    // and leads to an insert; DBNull is taken as a row whose column is null.
                    ExecutePreparedCmd(m_SQLGetDec, ref m_CmdSQLGetDec, ref m_CmdOleGetDec, 60, new object[] { ItemName }, new string[] { "@ItemName" }, ref value, true);
                    if (value == null)
                    {
                        // New row with CurrencyValue set to NewValue and neutral values in the
                        // other columns. The count from ExecuteCmd is overwritten with 1 next, so
                        // the loop ends after the insert whatever count it returns.
                        cmdResult = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60, new object[] { NewValue, LandaRia.MELRADEXBase.DBDateZero, 0d, 0, "", ItemName, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), "" }, new string[] { "@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue" });
                        cmdResult = 1;
                    }
                    else
                    {
                        // A null column counts as 0 for both the OriginalValue check and the
                        // no-change test.
                        if ((Convert.IsDBNull(value)))
                        {
                            value = decimal.Zero;
                        }
                        // decimal.MinValue in OriginalValue means no check. Otherwise the stored
                        // value must equal it; on a mismatch nothing is written, the stored value
                        // is handed back and false is returned. The return still runs finally, so
                        // the trace is closed and the mutex released.
                        if (OriginalValue != decimal.MinValue & Convert.ToDecimal(value) != OriginalValue)
                        {
                            OriginalValue = Convert.ToDecimal(value);
                            return rv; // Exit Function
                        }
                        // Writing the same value again is skipped and logged, and still counts as
                        // success.
                        if (Convert.ToDecimal(value) == NewValue)
                        {
                            cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString(), true, true);
                            cmdResult = 1;
                        }
                        else
                        {
                            // The value just read goes in as @Original_CurrencyValue, so the
                            // update only applies if no one changed the row since the read. Any
                            // other result than 1 repeats the loop, which reads again. On that
                            // pass a given OriginalValue no longer matches and false is returned;
                            // with decimal.MinValue the new value is written over the newer one.
                            cmdResult = ExecutePreparedCmd(m_SQLIncrDecCtl, ref m_CmdSQLIncrDecCtl, ref m_CmdOleIncrDecCtl, 60, new object[] { NewValue, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToDecimal(value) }, new string[] { "@CurrencyValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_CurrencyValue" });
                        }
                    }
                } //'Repeat until record available or added
                while (cmdResult != 1); // Loop Until cmdResult = 1
                // Reached only after the loop ends: after an insert, a no-change, or an update
                // that reported 1.
                rv = true;
            }
            catch (Exception ex)
            {
                // Attaches the exception and rethrows it with throw, which keeps its stack;
                // finally still closes the trace and releases the mutex.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(enter);
                LockAdoNet.ReleaseMutex();
            }
            return rv;
        }

        #endregion

        #region " ControlValueSet-Long "

        /// <summary>
        /// The empty NetUserId is replaced by the logon id in the main overload; OriginalValue is
        /// checked there as usual.
        /// </summary>
        public bool ControlValueSet(string ItemName, long NewValue, ref long OriginalValue)
        {
            string NetUserId = "";
            return ControlValueSet(ItemName, NewValue, ref OriginalValue, NetUserId);
        }

        /// <summary>
        /// long.MinValue as OriginalValue turns the check off, so the value is written whatever is
        /// stored.
        /// </summary>
        public bool ControlValueSet(string ItemName, long NewValue)
        {
            long OriginalValue = long.MinValue;
            string NetUserId = "";
            return ControlValueSet(ItemName, NewValue, ref OriginalValue, NetUserId);
        }

        /// <summary>
        /// Stores a long across two columns. The two int halves from MELRADEX_LongToIntegers go to
        /// IntegerValue (HighInt) and CurrencyValue (LowInt), so both columns must be read and
        /// written together.
        /// </summary>
        public bool ControlValueSet(string ItemName, long NewValue, ref long OriginalValue, string NetUserId)
        {
            bool rv = false;
            // dt is the Table argument of FillDataTable below, and the stored row is read from it.
            // It is disposed in finally.
            DataTable dt = new DataTable();
            string SQL = null;
            int cmdResult = 0;
            int enter = 0;
            int LowInt = 0;
            int HighInt = 0;
            try
            {
                LockAdoNet.WaitOne();
                enter = cMELRADEX.MELRADEXEnter("SPIAdoNet.ControlValueSet", LandaRia.MELRADEXBase.EnterExitTraceLevels.Method);
                if (string.IsNullOrEmpty(NetUserId))
                {
                    NetUserId = cMELRADEX.MELRADEX_GetLogonId();
                }
                // Split once before the loop. HighInt and LowInt are what get written, and the
                // stored pair is joined back with MELRADEX_IntegersToLong for comparing.
                LandaRia.MELRADEXBase.MELRADEX_LongToIntegers(ref HighInt, ref LowInt, NewValue);
                while (cmdResult < 1) //'Repeat until record available or added
                {
                    SQL = "SELECT * FROM SPI_Control WHERE ItemName = @ItemName";
                    DataTable DT = null;
                    // The whole row is read because the value lives in two columns. This goes
                    // through the overloads that pass NeedLock true while this thread already
                    // holds LockAdoNet. If that means waiting on the same mutex, a mutex owned by
                    // the thread is entered again without blocking.
                    FillDataTable(SQL, ref DT, CommandType.Text, 60, new object[] { ItemName }, new string[] { "@ItemName" }, false, dt);
                    
                    // No row for ItemName: insert with LowInt in CurrencyValue and HighInt in
                    // IntegerValue. As in the decimal overload, cmdResult is then forced to 1.
                    if (dt.Rows.Count == 0)
                    {
                        cmdResult = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60, new object[] { LowInt, LandaRia.MELRADEXBase.DBDateZero, 0d, HighInt, "", ItemName, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), "" }, new string[] { "@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue" });
                        cmdResult = 1;
                    }
                    else
                    {
                        // Joins the columns in the order they were split: IntegerValue as the high
                        // part, CurrencyValue as the low part. Convert.ToInt32 throws
                        // InvalidCastException on DBNull, so a row with a null column goes to
                        // catch and is rethrown.
                        long OriginalFromDB = LandaRia.MELRADEXBase.MELRADEX_IntegersToLong(Convert.ToInt32(dt.Rows[0]["IntegerValue"]), Convert.ToInt32(dt.Rows[0]["CurrencyValue"]));
                        // Same rule as the decimal overload, with long.MinValue meaning no check.
                        if (OriginalValue != long.MinValue & OriginalValue != OriginalFromDB)
                        {
                            OriginalValue = OriginalFromDB;
                            return rv; // Exit Function
                        }
                        if (OriginalFromDB == NewValue)
                        {
                            cMELRADEX.cMELRADEXLog.InsertMsg("No change in value. NewValue=" + NewValue.ToString(), true, true);
                            cmdResult = 1;
                        }
                        else
                        {
                            // Both original columns are in the WHERE, so the update only applies
                            // if neither half changed since the read. LowInt and the original
                            // CurrencyValue are both passed as decimal. A count below 1 repeats
                            // the loop with a fresh read.
                            cmdResult = ExecuteCmd("UPDATE SPI_Control SET IntegerValue = @IntegerValue, CurrencyValue = @CurrencyValue, LastAltered = @LastAltered, LastUser = @LastUser WHERE ItemName = @ItemName and IntegerValue = @Original_IntegerValue and CurrencyValue = @Original_CurrencyValue", CommandType.Text, 60, new object[] { HighInt, (decimal)LowInt, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToInt32(dt.Rows[0]["IntegerValue"]), Convert.ToDecimal(dt.Rows[0]["CurrencyValue"]) }, new string[] { "@IntegerValue", "@CurrencyValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_IntegerValue", "@Original_CurrencyValue" });
                        }
                    }
                }

                rv = true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                // Runs on the early false return and on an exception as well.
                if (dt != null)
                {
                    dt.Dispose();
                    dt = null;
                }
                cMELRADEX.MELRADEXExit(enter);
                LockAdoNet.ReleaseMutex();
            }
            return rv;
        }

        #endregion

        #region " ControlNumIncrement "

        /// <summary>
        /// EndOfRange starts at 0 here, so the fast path in the main overload is skipped and a new
        /// block is always taken from the table. NextNum receives the first number of that block.
        /// </summary>
        public int ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref int NextNum)
        {
            int intEndOfRange = default;
            return ControlNumIncrement(ItemName, Increment, Mod11, ref NextNum, ref intEndOfRange);
        }

        /// <summary>
        /// These overloads keep NextNum and EndOfRange as locals, so each call reserves Increment
        /// values in the table and returns only the first. Example: Increment 10 on a new item
        /// returns 1 and stores 10; the next call returns 11 and stores 20.
        /// </summary>
        public int ControlNumIncrement(string ItemName, int Increment, bool Mod11)
        {
            int NextNum = default;
            int intEndOfRange = default;
            return ControlNumIncrement(ItemName, Increment, Mod11, ref NextNum, ref intEndOfRange);
        }

        public int ControlNumIncrement(string ItemName, int Increment)
        {
            int NextNum = default;
            int intEndOfRange = default;
            return ControlNumIncrement(ItemName, Increment, false, ref NextNum, ref intEndOfRange);
        }

        /// <summary>
        /// With Increment 1 and no check digit, each call returns the stored value plus 1 and
        /// stores that same number.
        /// </summary>
        public int ControlNumIncrement(string ItemName)
        {
            int NextNum = default;
            int intEndOfRange = default;
            return ControlNumIncrement(ItemName, 1, false, ref NextNum, ref intEndOfRange);
        }

        public int ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref int NextNum, ref int EndOfRange)
        {
            // Hands out numbers from a block. NextNum and EndOfRange carry the caller's last
            // number and the end of its block between calls. The table's IntegerValue holds the
            // end of the last block reserved, so each new block starts after it.
            int rv = 0;
            int enter = 0;
            rv = 0;
            try
            {
                LockAdoNet.WaitOne();
                enter = cMELRADEX.MELRADEXEnter("SPIAdoNet.ControlNumIncrement", LandaRia.MELRADEXBase.EnterExitTraceLevels.Method);
                // Fast path with no database access while the caller holds a block: step from
                // NextNum and return if the result is still below EndOfRange. Example: NextNum 4,
                // EndOfRange 10 gives 5. From NextNum 9 the step gives 10, which is not below 10,
                // so the table is read and 11 is returned.
                if (NextNum != 0 & EndOfRange != 0)
                {
                    if (Mod11)
                    {
                        rv = CheckDigitMod11Next(ref NextNum);
                    }
                    else
                    {
                        // Checked: an overflow raises OverflowException, which catch attaches and
                        // rethrows.
                        rv = checked(NextNum + 1);
                    }
                    if (rv < EndOfRange)
                    {
                        return rv;
                    }
                }

                int cmdResult = 0;
                do
                {
                    object value = null;
                    // Reads the stored IntegerValue. Null is taken as no row, and DBNull as a row
                    // whose column is null.
                    ExecutePreparedCmd(m_SQLGetInt, ref m_CmdSQLGetInt, ref m_CmdOleGetInt, 60, new object[] { ItemName }, new string[] { "@ItemName" }, ref value, true);
                    if (value == null)
                    {
                        // A new item's first block starts at 1, or with Mod11 at 19: the base
                        // after 0 is 1, its sum is 2 and its digit is 9.
                        rv = 1;
                        if (Mod11)
                        {
                            rv = CheckDigitMod11Next(ref rv);
                        }
                        // The block covers the values rv to rv + Increment - 1. A zero or negative
                        // Increment puts that end below rv, so the next line clamps it to rv and
                        // the block holds one value. Example: rv 19 with Increment 0 gives 18,
                        // which is raised to 19.
                        EndOfRange = checked(rv + Increment - 1);
                        if (EndOfRange < rv) EndOfRange = rv;
                        // IntegerValue stores the end of the block, not the number returned.
                        // cmdResult is forced to 1 afterwards, as in the other inserts.
                        cmdResult = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60, new object[] { decimal.Zero, LandaRia.MELRADEXBase.DBDateZero, 0d, EndOfRange, "", ItemName, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), "" }, new string[] { "@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue" });
                        cmdResult = 1;
                    }
                    else
                    {
                        // A null column counts as 0, so without Mod11 the next number is 1.
                        if ((Convert.IsDBNull(value)))
                        {
                            value = 0;
                        }
                        int StoredValue = Convert.ToInt32(value);
                        // The sequence restarts before the block end could pass int.MaxValue. The
                        // right side is a decimal, so subtracting Increment cannot overflow. After
                        // the restart value is 1, so the next number is 2 without Mod11 and 19
                        // with it.
                        if (StoredValue >= (decimal)int.MaxValue - Increment)
                        {
                            value = 1;
                        }
                        if (Mod11)
                        {
                            // The stored value is treated as a number that carries a check digit,
                            // and the next valid one after it is taken. Increment still sizes the
                            // block as a range of values, not a count of check-digit numbers.
                            // Example: Increment 10 from 19 reserves up to 28, and the fast path
                            // hands out 27 before reading the table again.
                            int num = Convert.ToInt32(value);
                            rv = CheckDigitMod11Next(ref num);
                        }
                        else
                        {
                            // Checked, as on the fast path.
                            rv = checked(Convert.ToInt32(value) + 1);
                        }
                        EndOfRange = checked(rv + Increment - 1);
                        if (EndOfRange < rv) EndOfRange = rv;
                        // EndOfRange is stored so that the whole block belongs to this caller. The
                        // WHERE clause on the value first read makes a concurrent taker force a
                        // retry. It is the stored value, also when the sequence restarts.
                        cmdResult = ExecutePreparedCmd(m_SQLIncrCtl, ref m_CmdSQLIncrCtl, ref m_CmdOleIncrCtl, 60, new object[] { EndOfRange, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, StoredValue }, new string[] { "@IntegerValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_IntegerValue" });
                    }
                } while (cmdResult < 1); // Loop Until cmdResult >= 1
                // Reached once an insert or a matching update went through; finally copies rv into
                // NextNum.
                return rv;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                // Runs on every exit, including the fast path and exceptions, so NextNum always
                // ends as rv. After an exception that may be 0 or a number computed before the
                // failure.
                NextNum = rv;
                // The message is built only when the log is active.
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg("Returning NextNum=" + NextNum.ToString() + ", EndOfRange=" + EndOfRange.ToString(), true, true);
                }
                cMELRADEX.MELRADEXExit(enter);
                LockAdoNet.ReleaseMutex();
            }
        }

        /// <summary>
        /// The next number after the one given that carries a valid mod-11 check digit: the last
        /// digit is dropped and each following base is tried. Digits of the base are weighted 2 to 9
        /// from the right, repeating after 9, and the check digit is 11 minus the sum modulo 11; a
        /// base whose check digit would be 10 or 11 is skipped. For example, 1230 gives 1244.
        /// </summary>
        private int CheckDigitMod11Next(ref int WithCheckDigit)
        {
            // Drops the check digit; the loop first tries the base after it. Example: 1244 has
            // base 124, so 125 is tried first.
            int WithoutCheckDigit = WithCheckDigit / 10;
            int CheckDigit;
            do
            {
                // Checked: a base already at int.MaxValue raises OverflowException.
                WithoutCheckDigit = checked(WithoutCheckDigit + 1);
                int ModSum = 0;
                int Multiplier = 2;
                // Walks the digits from the right with weights 2 up to 9, then 2 again. For base
                // 125: 5*2 + 2*3 + 1*4 = 20.
                for (int Remainder = WithoutCheckDigit; Remainder != 0; Remainder /= 10)
                {
                    ModSum += Remainder % 10 * Multiplier;
                    Multiplier = Multiplier == 9 ? 2 : Multiplier + 1;
                }
                // A ModSum % 11 of 0 or 1 gives 11 or 10, which is not a single digit, so that
                // base is skipped. For 125: 20 % 11 = 9, so the digit is 2 and the result is 1252.
                CheckDigit = 11 - ModSum % 11;
            }
            while (CheckDigit > 9);

            // Checked: a base too large for base * 10 + digit to fit in an int raises
            // OverflowException.
            return checked(WithoutCheckDigit * 10 + CheckDigit);
        }

        #endregion

        #region " ControlNumIncrementDec "
        
        /// <summary>
        /// Get the next control number in the SPI_Control table.  The Curr
        /// encyValue is used here so it allows the full decimal range without trunction which can occur
        /// with the use of IntegerValue
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="Increment"></param>
        /// <returns>The control number (ie Autonumber)</returns>
        public decimal ControlNumIncrementDec(string ItemName, decimal Increment = 1)
        {
            // Returns the first number of a block of Increment values and stores the block's end
            // in CurrencyValue. The end is not returned, so the caller has only the first number.
            // Example: stored 100 with Increment 5 returns 101 and stores 105.
            decimal rv= decimal.Zero;
            int enter = 0;
            rv = 0;
            try
            {
                LockAdoNet.WaitOne();
                enter = cMELRADEX.MELRADEXEnter("SPIAdoNet.ControlNumIncrementDec", LandaRia.MELRADEXBase.EnterExitTraceLevels.Method);
                int cmdResult = 0;
                do
                {
                    object value = null;
                    ExecutePreparedCmd(m_SQLGetDec, ref m_CmdSQLGetDec, ref m_CmdOleGetDec, 60, new object[] { ItemName }, new string[] { "@ItemName" }, ref value, true);
                    if (value == null)
                    {
                        // No row: the first number is 1, and the stored end is 1 + Increment - 1,
                        // which equals Increment.
                        rv= decimal.One;
                        cmdResult = ExecuteCmd(m_SQLInsertCtl, CommandType.Text, 60, new object[] { Convert.ToDecimal(rv + Increment - decimal.One), LandaRia.MELRADEXBase.DBDateZero, 0d, 0, "", ItemName, System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), "" }, new string[] { "@CurrencyValue", "@DateValue", "@FloatValue", "@IntegerValue", "@ItemDescription", "@ItemName", "@LastAltered", "@LastUser", "@StringValue" });
                        cmdResult = 1;
                    }
                    else
                    {
                        // A null column counts as 0, so the first number is 1.
                        if ((Convert.IsDBNull(value)))
                        {
                            value = decimal.Zero;
                        }
                        rv = Convert.ToDecimal(value) + decimal.One;
                        // Restarts at 1 when rv reaches 99999999999999 - Increment. Example with
                        // Increment 1: stored 99999999999997 gives rv 99999999999998, which meets
                        // the limit, so 1 is returned and 1 is stored.
                        if (rv >= 99999999999999L - Increment)
                        {
                            rv = decimal.One;
                        }                      
                        // Original_CurrencyValue is the value read (0 for DBNull), also after a
                        // restart. A concurrent change therefore gives a count below 1 and the
                        // loop reads again.
                        cmdResult = ExecutePreparedCmd(m_SQLIncrDecCtl, ref m_CmdSQLIncrDecCtl, ref m_CmdOleIncrDecCtl, 60, 
                            new object[] { Convert.ToDecimal(rv + Increment - decimal.One), System.DateTime.UtcNow, cMELRADEX.MELRADEX_GetLogonId(), ItemName, Convert.ToDecimal(value) }, 
                            new string[] { "@CurrencyValue", "@LastAltered", "@LastUser", "@ItemName", "@Original_CurrencyValue" });
                    }
                } while (cmdResult < 1); // Loop Until cmdResult >= 1
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                // Logs the returned number only when the log is active.
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg("Returning value=" + rv.ToString(), true, true);
                }
                cMELRADEX.MELRADEXExit(enter);
                LockAdoNet.ReleaseMutex();
            }
            return rv;
        }
        #endregion

        #endregion

        #region " FillDataTable "

        /// <summary>
        /// Fills a DataTable with the result of a SQL query.
        /// </summary>
        /// <param name="SQL">SQL query you want to fill the DataTable with.</param>
        /// <param name="DT">DataTable to fill.  If you are using the Append option, use the Nothing value and use the name of your existing table in the query.  The data is added to the DT at the end.</param>
        /// <param name="CommandType">Can use Text, StoredProcedure, or TableDirect</param>
        /// <param name="CommandTimeout">Number of seconds to wait for commands to complete before aborting.</param>
        /// <param name="Params">An array of values to fill the "Parameter" in the command you want to execute.</param>
        /// <param name="ParamNames">The list of parameters.  This is required if you are filling Params.</param>
        /// <param name="Append">If True, applies a TableName to the DataTable before filling it.  Values should be Nothing if this is the case.</param>
        /// <remarks></remarks>
        /// <exception cref="System.Exception"></exception>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand)
        {
            // Forwards with UsePrepare false.
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SQLCommand, ref OleCommand, false);
        }

        /// <summary>
        /// The shorter overloads below fill each omitted argument and forward: null commands,
        /// RecordsLoaded 0, Table null, Append false, no parameters and UsePrepare false. Their ref
        /// locals are dropped on return, so the caller sees only DT.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded, ref SqlCommand SQLCommand)
        {
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SQLCommand, ref OleCmdSelect, false);
        }

        /// <summary>
        /// RecordsLoaded still comes back to the caller here; only the commands are discarded.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded)
        {
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// With Table given, the rows are expected in Table. ControlValueSet reads dt this way
        /// while passing a null DT.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table)
        {
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// Append is forced to false.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// Params without names: ParamNames goes in as null.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            string[] ParamNames = null;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, Params, ParamNames, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// The query runs without parameters.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// When the timeout is omitted it is 600 seconds, ten times the 60 used by the control
        /// functions.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// CommandType.Text when omitted.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            CommandType CommandType = CommandType.Text;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// DT is local, so the filled table is not given back to the caller.
        /// </summary>
        public void FillDataTable(string SQL)
        {
            DataTable DT = null;
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            CommandType CommandType = CommandType.Text;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }


        /// <summary>
        /// Every overload without NeedLock ends here and forwards with NeedLock true.
        /// </summary>
        public void FillDataTable(string SQL, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand, bool UsePrepare)
        {
            FillDataTable(SQL, true, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SQLCommand, ref OleCommand, UsePrepare);
        }

        /// <summary>
        /// The NeedLock overloads below mirror the ones above with the same defaults, and forward
        /// with UsePrepare false.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded, ref SqlCommand SQLCommand, ref OleDbCommand OleCommand)
        {
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SQLCommand, ref OleCommand, false);
        }

        /// <summary>
        /// The OleDb command is a discarded local; a SqlCommand passed in comes back through ref.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded, ref SqlCommand SQLCommand)
        {
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SQLCommand, ref OleCmdSelect, false);
        }

        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table, ref int RecordsLoaded)
        {
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// RecordsLoaded and both commands are local here.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append, DataTable Table)
        {
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames, bool Append)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, Append, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// Append is forced to false.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params, string[] ParamNames)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// Params without names: ParamNames goes in as null.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout, object[] Params)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            string[] ParamNames = null;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, Params, ParamNames, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// The query runs without parameters.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType, int CommandTimeout)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// Uses the same 600-second default timeout as the overloads without NeedLock.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT, CommandType CommandType)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// CommandType.Text and a 600-second timeout when omitted.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock, ref DataTable DT)
        {
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType.Text, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }

        /// <summary>
        /// DT is local here as well, so only the query's own effect remains after the call.
        /// </summary>
        public void FillDataTable(string SQL, bool NeedLock)
        {
            DataTable DT = null;
            DataTable Table = null;
            int RecordsLoaded = 0;
            int CommandTimeout = 600;
            SqlCommand SqlCmdSelect = null;
            OleDbCommand OleCmdSelect = null;
            FillDataTable(SQL, NeedLock, ref DT, CommandType.Text, CommandTimeout, null, null, false, Table, ref RecordsLoaded, ref SqlCmdSelect, ref OleCmdSelect, false);
        }
        #endregion

        #endregion
    }
}
