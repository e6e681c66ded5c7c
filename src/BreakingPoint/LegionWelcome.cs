/*
 * Entry window for a user without a legion: Join only explains that membership comes through an
 * invite, and Create opens LegionCreate with the same main window and closes this one.
 */
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class LegionWelcome : MetroWindow
    {
        private MainWindow mainWnd;

        public LegionWelcome(MainWindow wnd)
        {
            InitializeComponent();
            mainWnd = wnd;
        }

        private void Button_Join_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("You can join a legion by asking a legion leader to invite you by forum name. You will get a accept link in your Forum PM / Email.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void Button_Create_Click(object sender, RoutedEventArgs e)
        {
            // The new window is shown non-modally before this one closes.
            LegionCreate child = new LegionCreate(mainWnd);
            child.Show();
            this.Close();
        }
    }
}
