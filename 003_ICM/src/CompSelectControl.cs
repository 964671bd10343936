/*
 * Shows the competition tree from CompTreeItem.RootItems and lets the user set or clear
 * ItemSelected on the nodes currently highlighted in it, or open the local options window for one
 * competition. The constructor initializes the application and wires the Loaded and button
 * handlers once; Loaded applies the theme and binds the tree.
 */
#nullable disable

// CompSelectControl.cs -  WPF UserControl designed to be used as the competition selection tab in image file data entry.

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandaRia;
using static System.Reflection.MethodBase;
using Microsoft.VisualBasic;
using LorsaVik;
using System.Reflection;
using Telerik.Windows.Controls;
using System.Runtime.CompilerServices;

namespace ICM
{
public partial class CompSelectControl : UserControl
{
  /// <summary>
  /// Prefix for the trace entry names passed to MELRADEXEnter.
  /// </summary>
  private const string ModuleName = "CompSelectControl";
  /// <summary>
  /// Guards SubscribeToEvents so each handler is attached only once.
  /// </summary>
  private bool _EventsSubscribed;

  public CompSelectControl()
  {
    // Get the application initialized
    ICMGlobals.AppInit();

    InitializeComponent();
    SubscribeToEvents();
  }

  /* ---------------------------------------------------- 
   * METHOD:  CompSelectControl_Loaded()
   * PURPOSE: Initializes this control. 
   * RETURNS: None
   * NOTES:  None
   * ---------------------------------------------------- */
  private void CompSelectControl_Loaded(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;
    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".CompSelectControl_Loaded");

      ICMGlobals.g_WPFThemes.SetControlToTheme(this, null, null, null);
      ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, DoPanel: true);

      // Set data-binding to this class
      DataContext = this;
      // The tree is bound only on Loaded, after the control and panel themes are set.
      treeCompetitions.ItemsSource = CompTreeItem.RootItems;
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  private void btnCheckSelection_Click(object sender, RoutedEventArgs e)
  {
    ChangeSelectedNodes(true);
  }

  /* ---------------------------------------------------- 
   * METHOD:  btnClearSelection_Click()
   * PURPOSE: Clears all selected items on the comp selection treeview. 
   * RETURNS: None
   * NOTES:  None
   * ---------------------------------------------------- */
  private void btnClearSelection_Click(object sender, RoutedEventArgs e)
  {
    ChangeSelectedNodes(false);
  }

  /// <summary>
  /// A Check of true sets ItemSelected on every highlighted CompTreeItem and false clears it;
  /// highlighted items of other types are skipped.
  /// </summary>
  private void ChangeSelectedNodes(bool Check)
  {
    int hMELRADEXTrace = 0;
    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ChangeSelectedNodes");

      // The selection is copied first so the loop runs over a snapshot even if setting
      // ItemSelected changes SelectedItems.
      var itemsCopy = ((Telerik.Windows.Controls.DataControl)treeCompetitions).SelectedItems.ToList();
      foreach (var item in itemsCopy)
      {
        if (item is CompTreeItem SelectedNode)
        {
          SelectedNode.ItemSelected = Check;
        }
      }
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  private void btnCompOptions_Click(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnCompOptions_Click");
      RadButton? button = sender as RadButton;
      // The button's CommandParameter must hold the CompTreeItem of its row; anything else makes
      // the cast throw, which DebugNotify reports.
      CompTreeItem comp = (CompTreeItem)button.CommandParameter;
      CompLocalOptions window = new CompLocalOptions()
      {
        Owner = Application.Current.MainWindow
      };
      window.DisplayOptions(comp);
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  /// <summary>
  /// Only Loaded and the two selection buttons are attached here.
  /// </summary>
  private void SubscribeToEvents()
  {
    // Only subscribe to events once
    if (_EventsSubscribed)
      return;
    _EventsSubscribed = true;

    this.Loaded += new RoutedEventHandler(CompSelectControl_Loaded);
    btnCheckSelection.Click += new RoutedEventHandler(btnCheckSelection_Click);
    btnClearSelection.Click += new RoutedEventHandler(btnClearSelection_Click);
  }
}
}
