using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using LorsaVik;
using MELRADEXBase = LandaRia.MELRADEXBase;

namespace ICM
{
	/// <summary>
	/// Displays the Editing of the Definition Export Columns window
	/// </summary>
	public partial class ExportColumnsWindow : Window
	{
		/// <summary>
		/// Prefix for the trace names passed to MELRADEXEnter in this window.
		/// </summary>
		private const string ModuleName = "ExportColumnsWindow";
		private ExportDefnItem m_ExportDefnItem;

		/// <summary>
		/// The column lists must be loaded for this definition before ShowDialog, because the
		/// Loaded handler binds the list boxes to the shared ExportColumnDefn collections. This
		/// call blocks until the dialog closes.
		/// </summary>
		public void DisplayColumnsWindow(ExportDefnItem ExportDefnItem)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DisplayColumnsWindow", MELRADEXBase.EnterExitTraceLevels.UI);

				// Load the Passed Export Defn item
				this.m_ExportDefnItem = ExportDefnItem;

				// Load the Selected Columns list
				ExportColumnDefn.LoadSelectedColumns(this.m_ExportDefnItem);

				// Display the window
				this.ShowDialog();
			}
			catch (Exception ex)
			{
				// An exception from ShowDialog is reported here as well, not rethrown to the
				// caller.
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}

		#region Button Events
		/// <summary>
		/// Selects all columns for the definition and closes at once, without going through Save.
		/// </summary>
		private void btnAllColumns_Click(object sender, RoutedEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnAllColumns_Click", MELRADEXBase.EnterExitTraceLevels.UI);

				// Select all columns
				ExportColumnDefn.SelectAllColumns(this.m_ExportDefnItem);

				// Close the window
				this.Close();
			}
			catch (Exception ex)
			{
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}

		/// <summary>
		/// Closes without calling SaveSelectedColumns, so the saved definition stays unchanged.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnCancel_Click", MELRADEXBase.EnterExitTraceLevels.UI);

				// Close the window
				this.Close();
			}
			catch (Exception ex)
			{
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}

		/// <summary>
		/// Moving focus to the Save button must happen before SaveSelectedColumns, so the list box
		/// has committed its state before the columns are read.
		/// </summary>
		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnSave_Click", MELRADEXBase.EnterExitTraceLevels.UI);

				// because of the complexity of the code that allows the listboxes to track in real time
				// you can save without moving an item which results in nothing being saved, even though
				// the code thinks that something is in the selected columns listbox.  Thus, remove focus
				// from that listbox early on
				this.btnSave.Focus();

				// Save the selected columns
				ExportColumnDefn.SaveSelectedColumns(this.m_ExportDefnItem);

				// Close the window
				this.Close();
			}
			catch (Exception ex)
			{
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}
		#endregion

		private void ExportColumnsWindow_Loaded(object sender, RoutedEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ExportColumnsWindow_Loaded", MELRADEXBase.EnterExitTraceLevels.UI);

				// Set the theme
				ICMGlobals.g_WPFThemes.SetWindowToTheme(this);

				// Set the list box sources
				this.listUnselectedColumns.ItemsSource = ExportColumnDefn.UnselectedColumns;
				// Both lists are bound to static collections on ExportColumnDefn, not to this
				// window, so every open instance shows the same lists.
				this.listSelectedColumns.ItemsSource = ExportColumnDefn.SelectedColumns;
			}
			catch (Exception ex)
			{
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}

		/// <summary>
		/// Initialize the modal
		/// </summary>
		public ExportColumnsWindow()
		{
			// Main initialization first
			InitializeComponent();

			// Subscribe to the events
			SubscribeToEvents();
		}

		#region Events
		/// <summary>
		/// Keeps the button and Loaded handlers from being attached more than once; a second
		/// attachment would run each click twice.
		/// </summary>
		private bool EventsSubscribed = false;
		private void SubscribeToEvents()
		{
			if (this.EventsSubscribed)
				return;
			
			// Set flag
			this.EventsSubscribed = true;
			this.btnAllColumns.Click += new System.Windows.RoutedEventHandler(this.btnAllColumns_Click);
			this.btnCancel.Click += new System.Windows.RoutedEventHandler(this.btnCancel_Click);
			this.btnSave.Click += new System.Windows.RoutedEventHandler(this.btnSave_Click);
			this.Loaded += new System.Windows.RoutedEventHandler(this.ExportColumnsWindow_Loaded);
		}
		#endregion
	}
}
