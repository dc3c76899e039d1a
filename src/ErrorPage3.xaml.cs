/*
 * Lets the user drag this closable window by a rectangle: mouse-down starts a drag, each move
 * shifts the window by the pointer's offset from the grab point, and mouse-up or leaving the
 * rectangle ends it.
 */
using System.Windows;
using System.Windows.Input;

namespace WelriDor
{
    public partial class ErrorPage3 : Window
    {
        private bool isDragging;
        /// <summary>
        /// Window-relative grab point; it stays valid because each move shifts the window back
        /// under the pointer.
        /// </summary>
        private Point clickPosition;

        public ErrorPage3()
        {
            InitializeComponent();
        }

        private void CloseBTN_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = true;
                clickPosition = e.GetPosition(null);
                Cursor = Cursors.SizeAll;
            }
        }

        private void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentPosition = e.GetPosition(null);
                // Grabbed at (50,10), pointer now at (55,12): the window moves by (5,2), so the
                // pointer is at (50,10) again.
                Left += currentPosition.X - clickPosition.X;
                Top += currentPosition.Y - clickPosition.Y;
            }
        }

        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            Cursor = Cursors.Arrow;
        }

        private void Rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            // A pointer that outruns the rectangle ends the drag here.
            isDragging = false;
            Cursor = Cursors.Arrow;
        }
    }
}
