using System.Windows;

namespace WelriDor
{
    public partial class DownloadConfirmationPopup : Window
    {
        /// <summary>
        /// Stays false unless Yes is clicked, so closing by Alt+F4 also reads as no re-download.
        /// </summary>
        public bool UserWantsRedownload { get; private set; }

        /// <summary>
        /// Sets custom message for the popup
        /// </summary>
        /// <param name="message">The message to display</param>
        public void SetMessage(string message)
        {
            // Call before ShowDialog; replaces the XAML default text.
            MessageText.Text = message;
        }

        /// <summary>
        /// Sets message for USB Boot partition files
        /// </summary>
        public void SetUSBBootFilesMessage()
        {
            // Last call wins; each setter overwrites the text.
            MessageText.Text = "The USB Boot files already exists. Do you want to re-download it?";
        }

        /// <summary>
        /// Sets message for System Image files
        /// </summary>
        public void SetSystemImageMessage()
        {
            MessageText.Text = "The system image already exists. Do you want to re-download it?";
        }

        public DownloadConfirmationPopup()
        {
            InitializeComponent();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsRedownload = false;
            // Setting DialogResult closes the window; it throws unless shown with ShowDialog.
            DialogResult = false;
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsRedownload = true;
            DialogResult = true;
        }

        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsRedownload = false;
            DialogResult = false;
        }
    }
}
