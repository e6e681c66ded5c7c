/*
 * Checks the legion form fields in order and stops with a message at the first one that fails,
 * then asks the main window's legions object to create the legion. On success it opens the member
 * window and closes itself; on failure it stays open so the user can try again.
 */
using System;
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    public partial class LegionCreate : MetroWindow
    {
        /// <summary>
        /// The main window passed in. Its legions object makes the create call, and it is passed on
        /// to the member window.
        /// </summary>
        private MainWindow mainWnd;

        public LegionCreate(MainWindow wnd)
        {
            InitializeComponent();
            mainWnd = wnd;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Create_Click(object sender, RoutedEventArgs e)
        {
            if (TextBox_Name.Text == "")
            {
                MessageBox.Show("You must enter a Legion Name.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (TextBox_Tag.Text == "")
            {
                MessageBox.Show("You must enter a Legion Tag.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Length counts characters, so "ABCDE" (5) passes and "ABCDEF" (6) is rejected.
            if (TextBox_Tag.Text.Length > 5)
            {
                MessageBox.Show("Legion Tag must be 5 Characters or less.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if ((TextBox_Website.Text != "") && (!TextBox_Website.Text.StartsWith("http://")) && (!TextBox_Website.Text.StartsWith("https://")))
            {
                MessageBox.Show("Invalid Website URL. It Must Start With http:// or https://", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The call runs synchronously on the UI thread, so the window stays unresponsive until
            // the server answers.
            Button_Create.IsEnabled = false;
            bool result = mainWnd.legions.CreateLegion(TextBox_Name.Text, TextBox_Tag.Text, TextBox_Description.Text, TextBox_Website.Text);
            
            // Re-enabled before the result is checked, so after a failure the form can be
            // submitted again.
            Button_Create.IsEnabled = true;

            if (result == true)
            {
                MessageBox.Show("Legion Created.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // The member window reads mainWnd.legions.legion when it loads, so it shows the
                // new legion.
                LegionMember child = new LegionMember(mainWnd);
                child.Show();
                // The member window was shown first, so it stays open after this one closes.
                this.Close();
            }
            else
            {
                MessageBox.Show("Creating Legion Failed.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
    }
}
