/*
 * Plays a help video in a window with play/pause, stop and ten-second skip controls around a media
 * element. The play button's caption doubles as the player state. HandlePlayButtonClick plays when
 * the caption reads Play and pauses otherwise, and every path that changes playback also resets
 * that caption.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolVe_Desktop
{
    /// <summary>
    /// Interaction logic for HelpPlayer.xaml
    /// </summary>
    public partial class HelpPlayer : Window
    {
        public HelpPlayer()
        {
            InitializeComponent();
            SetButtonsEnabled(false);
        }

        /// <summary>
        /// The resource path is combined with the executable's folder, and playback starts at once
        /// through the same toggle the play button uses.
        /// </summary>
        public HelpPlayer(string pathToResource)
        {
            InitializeComponent();
            MediaPlayer.Source = new Uri(Path.Combine(MainWindow.EXEfolder.FullName, pathToResource));
            HandlePlayButtonClick();
        }

        private void SetButtonsEnabled(bool enabled)
        {
            btnPlay.IsEnabled=enabled;
            btnStop.IsEnabled = enabled;
            btnMoveBack.IsEnabled=enabled;
            btnMoveForward.IsEnabled=enabled;
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
             HandlePlayButtonClick();
        }

        private void HandlePlayButtonClick()
        {
            SetButtonsEnabled(true);
            if (btnPlay.Content.ToString() == "Play")
            {
                MediaPlayer.Play();
                btnPlay.Content = "Pause";
            }
            else
            {
                MediaPlayer.Pause();
                btnPlay.Content = "Play";
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop pauses instead of stopping, so the position is kept. Only the play button stays
            // enabled, to resume.
            MediaPlayer.Pause();
            btnPlay.Content = "Play";
            SetButtonsEnabled(false);
            btnPlay.IsEnabled = true;
        }

        private void btnMoveBack_Click(object sender, RoutedEventArgs e)
        {
            // Each skip moves the position exactly 10 seconds from where it is now.
            MediaPlayer.Position =  MediaPlayer.Position - TimeSpan.FromSeconds(10);
        }

        private void btnMoveForward_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Position =  MediaPlayer.Position + TimeSpan.FromSeconds(10);
        }
    }
}//end of namespace
