/*
 * A modal dialog that asks whether to leave the application and reports the answer through
 * UserWantsExit and DialogResult. Only the exit button sets both to true, while the close and stay
 * buttons set both to false. The second constructor replaces the title and message after the XAML
 * loads.
 */
using System.Windows;
using System.Windows.Documents;

namespace WelriDor
{
    public partial class ExitConfirmationPopup : Window
    {
        /// <summary>
        /// Gets whether the user wants to exit the application
        /// </summary>
        public bool UserWantsExit { get; private set; }

        public ExitConfirmationPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor with optional custom title and message
        /// </summary>
        public ExitConfirmationPopup(string title, string message)
        {
            InitializeComponent();
            TitleText.Text = title;
            // Clearing first removes any inlines defined in the XAML, so only the given message
            // shows.
            MessageText.Inlines.Clear();
            MessageText.Inlines.Add(new Run(message));
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsExit = false;
            DialogResult = false;
        }

        private void StayBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsExit = false;
            DialogResult = false;
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            UserWantsExit = true;
            DialogResult = true;
        }
    }
}
