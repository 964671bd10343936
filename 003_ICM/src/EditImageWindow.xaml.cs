using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using LorsaVik;
using MELRADEXBase = LandaRia.MELRADEXBase;

namespace ICM
{
	/// <summary>
	/// Displays the Edit Image Modal Window
	/// </summary>
	public partial class EditImageWindow : Window
	{
		/// <summary>
		/// Prefix for the trace names passed to MELRADEXEnter, so each entry reads as this window plus
		/// the member name.
		/// </summary>
		private const string ModuleName = "EditImageWindow";
		private CompImageItem m_CompImageItem;

		private LorsaVik.Models.ICMContext ImageContext
		{
			get { return this._ImageContext; }
		}
		private LorsaVik.Models.ICMContext _ImageContext;

		/// <summary>
		/// Runs however the window closes, including through the NextImage handler, so the context
		/// is released and the summary refreshed on every path.
		/// </summary>
		void EditImageWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".EditImageWindow_Closing", MELRADEXBase.EnterExitTraceLevels.UI);

				// Dispose of the Image Context
				if (this._ImageContext != null)
				{
					// Nulling the field after Dispose keeps a second Closing pass from disposing
					// the context again.
					this._ImageContext.Dispose();
					this._ImageContext = null;
				}

				// Refresh Criteria Summary
				if (m_CompImageItem != null)
				{
					// The summary is refreshed only after the editor's context is gone, and the
					// AwardText notification makes bound views read the updated award text.
					m_CompImageItem.CompInfo.RefreshProperties();
					m_CompImageItem.OnPropertyChanged("AwardText");
				}
			}
			catch (Exception ex)
			{
				// Every handler reports exceptions through DebugNotify and does not rethrow, so a
				// failure here never stops the window from closing.
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				// MELRADEXExit takes the level returned by MELRADEXEnter; nLevel stays 0 if MELRADEXEnter itself
				// threw.
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}
		}

		void EditImageWindow_Loaded(object sender, RoutedEventArgs e)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".EditImageWindow_Loaded", MELRADEXBase.EnterExitTraceLevels.UI);

				// Set the theme
				ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
				ICMGlobals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null, true, true, false);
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
		/// Initialize the modal window
		/// </summary>
		/// <param name="CompImageItem">The Competition Image</param>
		public EditImageWindow(CompImageItem CompImageItem)
		{
			int nLevel = 0;

			try
			{
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".New", MELRADEXBase.EnterExitTraceLevels.UI);

				// Main initialization first
				InitializeComponent();

				// Save the competition image
				this.m_CompImageItem = CompImageItem;

				//================================================================
				// Get the Image Context for this Edit
				//================================================================
				_ImageContext = ICMGlobals.g_cICMDb.CreateICMContext(false);

				// Initialize the image editor control and pass along the competition information
				this.ctlImageEdit.InitControl(this.ImageContext, false);
				// Needs CompImageItem to be non-null with a CompInfo; otherwise this throws, the
				// exception is reported, and the window is left without an initialized editor.
				this.ctlImageEdit.InitCompetition(CompImageItem.CompInfo, CompImageItem);
			}
			catch (Exception ex)
			{
				ICMGlobals.g_WPFThemes.DebugNotify(ex, this, "", "");
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nLevel);
			}

			// Subscribe to the events
			SubscribeToEvents();
		}

		/// <summary>
		/// Raised by the editor when its OK or Finished action completes; IsSkip is not used here.
		/// </summary>
		private void ctlImageEdit_NextImage(object sender, bool IsCancel, bool IsSkip)
		{
			int nLevel = 0;

			try
			{
				// Setting DialogResult also closes a window shown with ShowDialog, so Close
				// afterwards only finishes that close.
				nLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ctlImageEdit_NextImage IsCancel=" + IsCancel.ToString(), MELRADEXBase.EnterExitTraceLevels.UI);

				// Set the dialog result
				this.DialogResult = !IsCancel;

				// Just close the window because pressing OK/Finished button in Photo Edit was used, the NextImage event was called, 
				// and was forwarded here.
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

		#region Events
		/// <summary>
		/// Guards against wiring the handlers twice, which would run each handler twice, including
		/// the dispose and refresh in Closing.
		/// </summary>
		private bool EventsSubscribed = false;
		private void SubscribeToEvents()
		{
			if (this.EventsSubscribed)
				return;
			
			// Set flag
			this.EventsSubscribed = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.EditImageWindow_Closing);
			this.Loaded += new System.Windows.RoutedEventHandler(this.EditImageWindow_Loaded);
			this.ctlImageEdit.NextImage += new ImageEditControl.NextImageEventHandler(this.ctlImageEdit_NextImage);
		}
		#endregion
	}
}
