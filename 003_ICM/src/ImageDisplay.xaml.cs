/*
 * User control that runs shared application initialization before loading its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ICM
{

    public partial class ImageDisplay : UserControl
    {
        public ImageDisplay()
        {
            ICMGlobals.AppInit();
            InitializeComponent();
        }
    }

}
