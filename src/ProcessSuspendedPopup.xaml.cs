/*
 * A notice window with no result: the close and OK buttons both just close it.
 */
using System.Windows;

namespace WelriDor
{
    /// <summary>
    /// Interaction logic for ProcessSuspendedPopup.xaml
    /// </summary>
    public partial class ProcessSuspendedPopup : Window
    {
        public ProcessSuspendedPopup()
        {
            InitializeComponent();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
