/*
 * Shows the current user's legion from mainWnd.legions.legion: name and tag, description, a squad
 * XML address built from the legion id, and the member list. On load it compares the account's
 * member_id with the legion's owner_id, and the resulting isOwner flag gates inviting, editing,
 * kicking and abandoning. Kicking calls the server first and only on success removes the member
 * from both the list box and the cached member list, keeping the count in the title in step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

using MahApps.Metro.Controls;

namespace BreakingPoint
{
    /// <summary>
    /// A list item carrying the member's player id, which the kick handler compares against the
    /// account and sends to KickMember.
    /// </summary>
    public class LegionNameLabel : Label
    {
        public string playerID;
    }

    public partial class LegionMember : MetroWindow
    {
        private MainWindow mainWnd;
        /// <summary>
        /// Set in MetroWindow_Loaded; the click handlers check it again even though the owner
        /// buttons are enabled only for owners.
        /// </summary>
        private bool isOwner;

        public LegionMember(MainWindow wnd)
        {
            InitializeComponent();
            mainWnd = wnd;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Legion_Name.Content = mainWnd.legions.legion.name + " [" + mainWnd.legions.legion.tag + "]";
            Legion_Description.Text = mainWnd.legions.legion.description;
            Legion_SquadXML.Text = "http://updates.example/squadxml/" + mainWnd.legions.legion.id + ".xml";
            
            // Ownership compares member ids, while the self-kick check further down compares
            // player ids.
            isOwner = (mainWnd.account.member_id == mainWnd.legions.legion.owner_id);
            if (isOwner)
            {
                Button_Invite.IsEnabled = true;
                Button_Edit.IsEnabled = true;
                ButtonText_Leave.Text = "Abandon Legion";
            }

            UpdateMembers();
        }

        private void UpdateMembers()
        {
            Legion_Members.Items.Clear();

            foreach (Legions.Member member in mainWnd.legions.legion.members)
            {
                LegionNameLabel label = new LegionNameLabel();
                label.Content = member.name;
                label.Foreground = System.Windows.Media.Brushes.White;
                label.playerID = member.player_id;
                Legion_Members.Items.Add(label);
            }

            // Three members give the title "Members (3)".
            Legion_MembersTitle.Content = "Members (" + mainWnd.legions.legion.members.Count + ")";
        }

        /// <summary>
        /// Kick is enabled only for the owner; Info is enabled for anyone with a selection. Both are
        /// disabled while nothing is selected.
        /// </summary>
        private void Legion_Members_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Legion_Members.SelectedIndex > -1)
            {
                if (isOwner)
                {
                    Button_Kick.IsEnabled = true;
                }

                Button_Info.IsEnabled = true;
            }
            else
            {
                Button_Kick.IsEnabled = false;
                Button_Info.IsEnabled = false;
            }
        }

        private void Button_Info_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("This functionality isn't implemented yet");
        }

        private void Button_Invite_Click(object sender, RoutedEventArgs e)
        {
            if (isOwner == false)
            {
                return;
            }

            LegionInvite window = new LegionInvite(mainWnd);
            window.ShowDialog();
        }

        private void Button_Edit_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("This functionality isn't implemented yet");
        }

        private void Button_Leave_Click(object sender, RoutedEventArgs e)
        {

            // An owner leaving abandons the legion instead, which the warning spells out; after a
            // confirmed leave or abandon the window closes.
            if (isOwner)
            {
                MessageBoxResult result = MessageBox.Show("By leaving the legion it will be abandoned since you are the leader. Are you sure?", "Confirmation", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                    return;

                Button_Leave.IsEnabled = false;
                mainWnd.legions.AbandonLegion();
                Button_Leave.IsEnabled = true;
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to leave this legion?", "Confirmation", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                    return;

                Button_Leave.IsEnabled = false;
                mainWnd.legions.LeaveLegion();
                Button_Leave.IsEnabled = true;
            }
            
            this.Close();
        }

        private void Button_Kick_Click(object sender, RoutedEventArgs e)
        {
            if (isOwner == false)
            {
                return;
            }
            Button_Kick.IsEnabled = false;

            // SelectedItem is null when nothing is selected, and that is checked before the player
            // id is read.
            LegionNameLabel label = (LegionNameLabel)Legion_Members.SelectedItem;

            if (label == null)
            {
                return;
            }

            // Compares against the account's player_id so an owner cannot remove themselves this
            // way; leaving goes through Button_Leave_Click.
            if (label.playerID == mainWnd.account.player_id)
            {
                MessageBox.Show("You can't kick yourself from a legion.");
                return;
            }

            bool result = mainWnd.legions.KickMember(label.playerID);
            Button_Kick.IsEnabled = true;

            if (result == true)
            {
                MessageBox.Show("Member Kicked.");
                // The member is removed from the list box and from the cached members, matched by
                // player id, so the title count and a later UpdateMembers agree with the server.
                Legion_Members.Items.Remove(Legion_Members.SelectedItem);
                mainWnd.legions.legion.members.RemoveAll(member => member.player_id == label.playerID);
                Legion_MembersTitle.Content = "Members (" + mainWnd.legions.legion.members.Count + ")";
            }
            else
            {
                MessageBox.Show("Failed To Kick Member.");
            }
        }
    }
}
