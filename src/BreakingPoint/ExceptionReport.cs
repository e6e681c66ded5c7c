using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class ExceptionReport : MetroWindow
    {
        /// <summary>
        /// Its title is the one App's exception handler leaves open.
        /// </summary>
        public ExceptionReport(string targetSite, string message, string stackTrace)
        {
            InitializeComponent();
            TextBlock_Message.Text = message;
            TextBlock_TargetSite.Text = targetSite;
            TextBox_StackTrace.Text = stackTrace;
        }
    }
}
