/*
 * A Metro window that loads its XAML layout, then shows the given reason after "Reason: ".
 */
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class Banned : MetroWindow
    {
        public Banned(string reason)
        {
            InitializeComponent();
            TextBlock_Reason.Text = "Reason: " + reason;
        }
    }
}
