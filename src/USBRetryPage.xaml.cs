/*
 * Topmost dialog with two ways out: one button closes only this window and the other shuts down
 * the whole application. Like the upgrade window, it can be dragged by a rectangle through press,
 * move, release and leave handlers that share isDragging and clickPosition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelriDor
{
    /// <summary>
    /// Interaction logic for USBRetryPage.xaml
    /// </summary>
    public partial class USBRetryPage : Window
    {
        private bool isDragging = false;
        private Point clickPosition;
        public USBRetryPage()
        {
            // Set before InitializeComponent so the window opens above other windows.
            Topmost = true;
            InitializeComponent();
        }
        private void CloseBTN_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = true;
                // Stored relative to the window, so the press point stays constant while the
                // window moves.
                clickPosition = e.GetPosition(null);
                this.Cursor = Cursors.SizeAll;
            }
        }

        private void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentPosition = e.GetPosition(null);
                // Adds the pointer's drift from the press point, e.g. press at (20,8) and pointer
                // now at (17,10) gives Left -3 and Top +2.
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
            // Leaving the rectangle ends the drag the same way releasing the button does.
            isDragging = false;
            this.Cursor = Cursors.Arrow;
        }
        private void ExitBTN_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window as CloseBTN_Click does.
            Application.Current.Shutdown();
        }
    }
}
