/*
 * Modal licence dialog that reports the user's choice through DialogResult, true on accept and
 * false on decline; setting it also closes a dialog opened with ShowDialog.
 */
using System.Windows;

namespace WelriDor
{
    public partial class LicenseAgreementPage : Window
    {
        public LicenseAgreementPage()
        {
            InitializeComponent();
        }

        private void AcceptBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DeclineBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
