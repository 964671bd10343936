/*
 * Keeps a fixed catalogue of export column names and splits it into two shared lists, selected and
 * unselected, for one export definition at a time. LoadSelectedColumns reads the definition's
 * pipe-separated column string and moves each matching name from the unselected list to the
 * selected list, in the saved order. SaveSelectedColumns writes the selected list back as the same
 * pipe-separated string and then asks the item to check for changes. An empty column string means
 * every column is selected, and SelectAllColumns sets up that state. All state is static, so the
 * lists reflect whichever definition was loaded last, and each method traces its entry and exit
 * and reports exceptions instead of throwing them.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Telerik.Windows;
using Telerik.Windows.Controls;
using SPIImagingLib;
using LandaRia;
using System.Text;

#endregion Namespaces

namespace ICM
{
    public class ExportColumnDefn
    {
        private static string ModuleName = "ExportColumnDefn";

        /// <summary>
        /// Built on the first read of AvailableColumns. Both lists hold these same instances, so
        /// Remove in LoadSelectedColumns finds the column it just looked up.
        /// </summary>
        private static List<ExportColumnDefn> _AvailableColumns = null;

        /// <summary>
        /// Both collections are static and are never replaced, only cleared and refilled, so
        /// anything holding SelectedColumns or UnselectedColumns keeps seeing the current contents.
        /// </summary>
        private static ObservableCollection<ExportColumnDefn> _SelectedColumns = new ObservableCollection<ExportColumnDefn>();
        private static ObservableCollection<ExportColumnDefn> _UnselectedColumns = new ObservableCollection<ExportColumnDefn>();

        #region Properties

        #region Construction

        private static List<ExportColumnDefn> AvailableColumns
        {
            get
            {
                if (_AvailableColumns == null)
                {
                    _AvailableColumns = new List<ExportColumnDefn>();

                    // This order sets the order of the unselected list and of a select-all result.
                    // The names are also the tokens stored in the saved column string, so renaming
                    // one makes saved definitions silently drop that column.
                    _AvailableColumns.Add(new ExportColumnDefn("Author's Last Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Author's First Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Author's Formal Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Author's Informal Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("User Id"));
                    _AvailableColumns.Add(new ExportColumnDefn("Member Id"));
                    _AvailableColumns.Add(new ExportColumnDefn("Submitting Organization Id"));
                    _AvailableColumns.Add(new ExportColumnDefn("Submitting Organization Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Submitting Organization Short Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Date"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Type"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Type Code"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Title"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Level Sequence"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Level Code"));
                    _AvailableColumns.Add(new ExportColumnDefn("Competition Level Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Judges"));
                    _AvailableColumns.Add(new ExportColumnDefn("Image Id"));
                    _AvailableColumns.Add(new ExportColumnDefn("Author's Image Id"));
                    _AvailableColumns.Add(new ExportColumnDefn("Title"));
                    _AvailableColumns.Add(new ExportColumnDefn("Lowest Award Numeric"));
                    _AvailableColumns.Add(new ExportColumnDefn("Score"));
                    _AvailableColumns.Add(new ExportColumnDefn("Rank"));
                    _AvailableColumns.Add(new ExportColumnDefn("Image Sequence within Competition"));
                    _AvailableColumns.Add(new ExportColumnDefn("Id of Image Sequence"));
                    _AvailableColumns.Add(new ExportColumnDefn("User Sequence Number"));
                    _AvailableColumns.Add(new ExportColumnDefn("Number of Images in Image Sequence"));
                    _AvailableColumns.Add(new ExportColumnDefn("Vote Count"));
                    _AvailableColumns.Add(new ExportColumnDefn("Vote Value"));
                    _AvailableColumns.Add(new ExportColumnDefn("Wildlife"));
                    _AvailableColumns.Add(new ExportColumnDefn("Exported File Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Award Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Award Short Name"));
                    _AvailableColumns.Add(new ExportColumnDefn("Award Numeric"));
                }
                return _AvailableColumns;
            }
        }

        #endregion Construction

        public static ObservableCollection<ExportColumnDefn> SelectedColumns
        {
            get { return _SelectedColumns; }
        }
        public static ObservableCollection<ExportColumnDefn> UnselectedColumns
        {
            get { return _UnselectedColumns; }
        }

        #endregion Properties

        #region Methods

        public static void LoadSelectedColumns(ExportDefnItem ExportDefnItem)
        {
            // Starts at 0 so the finally block can still call exit if the enter call throws.
            int TraceID = 0;
            try
            {
                TraceID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadSelectedColumns");

                _SelectedColumns.Clear();
                _UnselectedColumns.Clear();

                // An empty string is the stored form of "all columns". SelectAllColumns fills the
                // selected list and leaves the unselected list empty.
                if (ExportDefnItem.ExportDefn.ExportColumns.Length == 0)
                {
                    SelectAllColumns(ExportDefnItem);
                    return;
                }

                foreach (var ColumnItem in AvailableColumns)
                {
                    _UnselectedColumns.Add(ColumnItem);
                }
               
                // Example: "Title|Score|Bogus" selects Title and then Score, in that order. Bogus
                // matches nothing and is dropped. A repeated Title is ignored because it has
                // already left the unselected list.
                string[] Arr = ExportDefnItem.ExportDefn.ExportColumns.Split('|');
                foreach (var ItemName in Arr)
                {
                    // Names must match exactly, including case.
                    var Column = _UnselectedColumns.Where(c => c.ColumnName == ItemName).FirstOrDefault();
                    if (Column != null)
                    {
                        _SelectedColumns.Add(Column);
                        _UnselectedColumns.Remove(Column);
                    }
                } 
            }
            catch (Exception e)
            {
                // Exceptions are reported, not rethrown, so a failure can leave the two lists
                // partly filled.
                ICMGlobals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceID);
            }
        }

        public static void SaveSelectedColumns(ExportDefnItem ExportDefnItem)
        {
            int TraceID = 0;
            try
            {
                TraceID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SaveSelectedColumns");

                StringBuilder sb = new StringBuilder(4096);

                // When nothing is selected the string stays empty, and the next load reads that as
                // all columns selected.
                if (SelectedColumns.Count > 0)
                {
                    foreach (var item in SelectedColumns)
                    {
                        sb.Append(item.ColumnName);
                        sb.Append('|');
                    }
                    // Drops the trailing separator, so "Title|Score|" becomes "Title|Score".
                    sb.Remove(sb.Length - 1, 1);
                }

                ExportDefnItem.ExportDefn.ExportColumns = sb.ToString();

                // Runs after the new string is assigned, so the check sees the updated value.
                ExportDefnItem.CheckForChanges();
            }
            catch (Exception e)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceID);
            }
        }

        public static void SelectAllColumns(ExportDefnItem ExportDefnItem)
        {
            int TraceID = 0;
            try
            {
                TraceID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SelectAllColumns");

                _SelectedColumns.Clear();
                _UnselectedColumns.Clear();

                // Stores select-all in the same empty form that LoadSelectedColumns treats as all
                // columns.
                ExportDefnItem.ExportDefn.ExportColumns = "";
               
                foreach (var item in AvailableColumns)
                {
                    _SelectedColumns.Add(item);
                }
            }
            catch (Exception e)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceID);
            }
        }

        #endregion Methods
                
        /// <summary>
        /// Serves as the token that LoadSelectedColumns matches and SaveSelectedColumns writes.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Private, so instances come only from the AvailableColumns catalogue.
        /// </summary>
        private ExportColumnDefn(string ColumnName)
        {
            this.ColumnName = ColumnName;
        }
    }
}
