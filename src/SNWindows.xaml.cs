/*
 * Collects a System PN and a removable drive, then opens the USB processing window with a download
 * folder URL built from them. The licence flag is static and only set through SetLicenseAccepted,
 * so that call must come before Next is clicked or the app shuts down. The drive list is rebuilt
 * each time the combo box opens, and each item carries the drive root in Tag and its display text
 * in Content. Next looks up an HDI version from the customized allowlist first and the blacklist
 * second, and falls back to the PN itself for the folder name.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelriDor
{
    public partial class SNWindows : Window
    {
        /// <summary>
        /// Static, so it survives across window instances; it starts false and nothing here resets
        /// it.
        /// </summary>
        private static bool bLicenseAccepted;

        public SNWindows()
        {
            InitializeComponent();
        }

        public static void SetLicenseAccepted()
        {
            bLicenseAccepted = true;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void USBDriveComboBox_DropDownOpened(object sender, System.EventArgs e)
        {
            // Cleared first so drives removed since the last opening disappear and none are listed
            // twice.
            USBDriveComboBox.Items.Clear();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // IsReady skips removable drives with no media, whose VolumeLabel would throw.
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    // For label "DATA" at root "E:\" the item reads "DATA (E:)" while Tag keeps
                    // "E:\" for the copy.
                    USBDriveComboBox.Items.Add(new ComboBoxItem { Content = drive.VolumeLabel + " (" + drive.Name.TrimEnd('\\') + ")", Tag = drive.Name });
                }
            }
        }

        private void ShowError(string title, string content1, string content2)
        {
            ErrorPage3 errorPage = new ErrorPage3();
            errorPage.Owner = this;
            // Title here is an element of the error page with its own Content, not the window's
            // string title.
            errorPage.Title.Content = title;
            errorPage.ErrorContent1.Content = content1;
            errorPage.ErrorContent2.Content = content2;
            // Blocks until the error page closes, so every validation failure returns only after
            // the user dismisses it.
            errorPage.ShowDialog();
        }

        private async void NextBTN_Click(object sender, RoutedEventArgs e)
        {
            // The licence must have been accepted on the first window; nothing goes on without it.
            if (!bLicenseAccepted)
            {
                Application.Current.Shutdown();
                return;
            }

            string systemPN = SystemPNTextBox.Text.Trim();
            if (string.IsNullOrEmpty(systemPN))
            {
                ShowError("System PN", "The System PN is empty.", "Please enter the System PN.");
                return;
            }

            ComboBoxItem driveItem = USBDriveComboBox.SelectedItem as ComboBoxItem;
            if (driveItem == null)
            {
                ShowError("USB drive", "No USB drive is chosen.", "Please insert a USB drive and choose it.");
                return;
            }

            // Disabled before the awaits so further clicks cannot start more lookups while they
            // run.
            NextBTN.IsEnabled = false;
            // The blacklist is asked only when the customized allowlist gives null.
            string hdiVersion = await PNValidationService.GetCustomizedHdiVersionAsync(systemPN)
                                ?? await PNValidationService.GetBlacklistHdiVersionAsync(systemPN);
            // With PN "AB1234" and no version the URL ends "/AB1234/"; with version "HDI2601" it
            // ends "/HDI2601/" instead.
            string sourceUrl = PNValidationService.ServerUrl + "/" + (hdiVersion ?? systemPN) + "/";

            // Tag is the drive root path and Content the display text built when the list opened.
            ProcessUSBWindows processWindow = new ProcessUSBWindows((string)driveItem.Tag, (string)driveItem.Content, sourceUrl);
            processWindow.Show();
            this.Close();
        }
    }
}
