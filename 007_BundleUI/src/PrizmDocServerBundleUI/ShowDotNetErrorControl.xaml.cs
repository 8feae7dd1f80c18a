/*
 * Code-behind for a WPF user control that loads its markup and opens each clicked hyperlink
 * through a new process.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Bootstrapper;

namespace PrizmDocServerBundleUI
{
    public partial class ShowDotNetErrorControl : UserControl
    {
        public ShowDotNetErrorControl()
        {
            InitializeComponent();
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the full URI string to Process.Start.
            Process.Start(e.Uri.ToString());
        }
    }
}
