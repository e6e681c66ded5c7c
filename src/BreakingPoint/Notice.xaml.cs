/*
 * Shows a window whose embedded browser loads a remote notice page and keeps any later link clicks
 * out of that browser. The Loaded handler starts the first navigation and only then attaches the
 * Navigating handler. From then on every navigation is cancelled, and absolute http or https links
 * are handed to OpenUrlInDefaultBrowser.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Windows.Threading;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for Notice.xaml
    /// </summary>
    public partial class Notice : MetroWindow
    {
        public Notice()
        {
            InitializeComponent();
        }
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Random rnd = new Random();
            // Appends a random number from 0 to 99999998 as the cache query value, so the
            // requested URL usually differs on each load.
            this.NoticeFeed.Navigate("http://launcher.example/download/notice.html?cache=" + (rnd.Next(0, 99999999)).ToString());
            this.NoticeFeed.Navigating += NoticeFeed_Navigating;
        }

        void NoticeFeed_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling first means the embedded view never moves, even when the target is
            // rejected below and dropped silently.
            e.Cancel = true;
            Uri target = e.Uri;
            if (target == null || !target.IsAbsoluteUri)
                return;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
                return;
            this.OpenUrlInDefaultBrowser(target.AbsoluteUri);
        }

        private void Button_Login_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //Common method for opening a URL w/ Windows UAC silliness found on stackoverflow.
        public void OpenUrlInDefaultBrowser(String url)
        {
            // In an elevated process with UAC on, the URL is passed to explorer.exe with the runas
            // verb; otherwise the URL itself is started through the shell.
            if (UacHelper.IsUacEnabled && UacHelper.IsProcessElevated)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", url) { UseShellExecute = true, Verb = "runas" });
            }
            else
            {
                Process.Start(url);
            }
        }
    }
}
