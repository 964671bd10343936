/*
 * A user control that only calls ICMGlobals.AppInit and then loads its markup-defined content
 * through InitializeComponent; it holds no other logic.
 */
namespace ICM
{
    #region Using Directives

    using System.Windows.Controls;

    #endregion Using Directives


    /// <summary>
    /// Interaction logic for TitleDisplay
    /// </summary>
    public partial class TitleDisplay : UserControl
    {
        //________________________________________________________________________________________________________________
        public TitleDisplay()
        {
            ICMGlobals.AppInit();
            this.InitializeComponent();
        }
    }
}
