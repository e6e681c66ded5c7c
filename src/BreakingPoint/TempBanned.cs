using System;
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class TempBanned : MetroWindow
    {
        /// <summary>
        /// timestamp is the Unix time at which the ban ends.
        /// </summary>
        public TempBanned(string reason, string timestamp)
        {
            InitializeComponent();
            TextBlock_Reason.Text = "Reason: " + reason;
            TextBlock_Ends.Text = "Ends: " + DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(timestamp)).LocalDateTime;
        }
    }
}
