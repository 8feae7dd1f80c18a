/*
 * Code-behind for the finish screen that builds its XAML-defined layout and opens any hyperlink a
 * user clicks there.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PrizmDocServerBundleUI
{
    /// <summary>
    /// Interaction logic for FinishControl.xaml
    /// </summary>
    public partial class FinishControl : UserControl
    {
        public FinishControl()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the link's URI as a string to Process.Start as the program or document to
            // open.
            Process.Start(e.Uri.ToString());
        }
    }
}
