/*
 * Code-behind for the installing screen that builds its XAML-defined layout and opens clicked
 * hyperlinks with Process.Start.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PrizmDocServerBundleUI
{
    /// <summary>
    /// Interaction logic for InstallingControl.xaml
    /// </summary>
    public partial class InstallingControl : UserControl
    {
        public InstallingControl()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the routed event handled, so handlers further along the route that skip
            // handled events do not also act on the click.
            e.Handled = true;
        }
    }
}
