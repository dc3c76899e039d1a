/*
 * Shows the version of the assembly that contains this window and lets the user move the
 * borderless window by dragging a rectangle. The four mouse handlers share isDragging and
 * clickPosition: a press starts a drag, each move shifts the window, and a release or leaving the
 * rectangle ends it. The exit button clears downloadcancel, then closes the window.
 */
using Ionic.Zip;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelriDor
{
    /// <summary>
    /// ProcessAppUpgrade.xaml 的互動邏輯
    /// </summary>
    public partial class ProcessAppUpgrade : Window
    {
        /// <summary>
        /// Public flag that ExitBTN_Click sets to false just before closing, so code holding this
        /// window can read it afterwards.
        /// </summary>
        public bool downloadcancel;
        private bool isDragging;
        private Point clickPosition;
        public ProcessAppUpgrade()
        {
            InitializeComponent();
            appVersion.Content = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = true;
                // The press point is kept in window coordinates, so it stays fixed while the
                // window itself moves.
                clickPosition = e.GetPosition(null);
                this.Cursor = Cursors.SizeAll;
            }
        }

        private void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentPosition = e.GetPosition(null);
                // The pointer's offset from the press point is how far the window must follow,
                // e.g. pressed at (10,5) and now at (14,5) moves Left by 4, which puts the pointer
                // back at (10,5) in the window.
                this.Left += currentPosition.X - clickPosition.X;
                this.Top += currentPosition.Y - clickPosition.Y;
            }
        }

        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            this.Cursor = Cursors.Arrow;
        }
        private void Rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the rectangle also ends the drag, so a fast move off it stops the window
            // instead of leaving it stuck following.
            isDragging = false;
            this.Cursor = Cursors.Arrow;
        }
        private void ExitBTN_Click(object sender, RoutedEventArgs e)
        {
            downloadcancel = false;
            this.Close();
        }
    }
}
