/*
 * Code-behind for a WPF user control with no behavior of its own beyond building the elements its
 * markup declares.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrizmDocServerBundleUI
{
    /// <summary>
    /// Interaction logic for ShowEnvErrorControl.xaml
    /// </summary>
    public partial class ShowEnvErrorControl : UserControl
    {
        public ShowEnvErrorControl()
        {
            InitializeComponent();
        }
    }
}
