using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for SteamGroupNotice.xaml
    /// </summary>
    public partial class SteamGroupNotice : MetroWindow
    {
        public SteamGroup.SteamGroupDetails details;

        public SteamGroupNotice(SteamGroup.SteamGroupDetails a_details)
        {
            InitializeComponent();
            details = a_details;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BitmapImage src = new BitmapImage();
            src.BeginInit();
            // avatarURL must be a non-null absolute URI, or the Uri constructor throws and the
            // labels below are never filled.
            src.UriSource = new Uri(details.avatarURL, UriKind.Absolute);
            src.EndInit();

            ImageBrush myBrush = new ImageBrush();
            myBrush.ImageSource = src;
            GroupAvatar.Background = myBrush;

            GroupMembers.Content = "Members: " + details.memberCount;
            GroupMembersInGame.Content = "Members In-Game: " + details.membersInGame;
            GroupMembersOnline.Content = "Members Online: " + details.membersOnline;
        }

        private void Button_Continue_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("steam://url/GroupSteamIDPage/103582791435411351");
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
