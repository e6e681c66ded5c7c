/*
 * A dialog that lets a legion owner search forum members and invite one. The search runs on a
 * BackgroundWorker through mainWnd.legions.SearchForumMembers so the window stays responsive, and
 * its results become LegionInviteLabel items that carry each member's id. Inviting is a direct
 * call on the UI thread with the id taken from the selected label.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    /// <summary>
    /// A list item that keeps the forum member id next to its display text, so the invite handler
    /// can read the id back from the selected item.
    /// </summary>
    public class LegionInviteLabel : Label
    {
        public string member_id;
    }

    public partial class LegionInvite : MetroWindow
    {
        private MainWindow mainWnd;
        private System.ComponentModel.BackgroundWorker worker;

        public LegionInvite(MainWindow wnd)
        {
            InitializeComponent();

            mainWnd = wnd;

            // One worker per window; Button_Search_Click refuses a new search while it is busy, so
            // two result sets never mix in the list.
            worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string search = (string)e.Argument;
            e.Result = mainWnd.legions.SearchForumMembers(search);
        }

        /// <summary>
        /// Runs back on the UI thread, where list items may be touched; earlier results are
        /// cleared, then a member with id 42 shows as "(42) Name".
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            ListBox_SearchResults.Items.Clear();
            System.Collections.Generic.List<Legions.ForumMember> result = (System.Collections.Generic.List<Legions.ForumMember>)e.Result;
            foreach (Legions.ForumMember member in result)
            {
                LegionInviteLabel label = new LegionInviteLabel();
                label.Content = "(" + member.member_id + ") " + member.name;
                label.Foreground = System.Windows.Media.Brushes.White;
                label.member_id = member.member_id;
                ListBox_SearchResults.Items.Add(label);
            }
        }

        private void TextBox_Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            Button_Search.IsEnabled = (TextBox_Search.Text != "");
        }

        private void ListBox_SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Button_Invite.IsEnabled = (ListBox_SearchResults.SelectedIndex > -1);
        }

        private void Button_Search_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during a running search are dropped, not queued.
            if (worker.IsBusy == true)
                return;

            worker.RunWorkerAsync(TextBox_Search.Text);
        }

        private void Button_Invite_Click(object sender, RoutedEventArgs e)
        {
            // The button stays off while InviteMember runs on the UI thread and is re-enabled only
            // after the call returns.
            Button_Invite.IsEnabled = false;
            LegionInviteLabel label = (LegionInviteLabel)ListBox_SearchResults.SelectedItem;
            bool result = mainWnd.legions.InviteMember(label.member_id);
            Button_Invite.IsEnabled = true;

            if (result == true)
            {
                MessageBox.Show("Member Invited. They will recieve a forum PM with a link they have to click to accept the invite.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Failed To Invite Member");
            }
        }
    }
}
