/*
 * Code-behind for a WPF user control that loads its markup and sends each clicked hyperlink's
 * address to a new process.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Bootstrapper;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace PrizmDocServerBundleUI
{
    public partial class SplashControl : UserControl
    {

        public SplashControl()
        {
            InitializeComponent();
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Uses the whole URI, scheme included, as the start argument.
            Process.Start(e.Uri.ToString());
        }
    }
}
