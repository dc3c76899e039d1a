/*
 * Shows the opening window, which checks a license marker file for the current version. On load it
 * builds the marker path from the assembly version. If the marker exists, it records acceptance
 * through SNWindows. Otherwise it shows the license dialog over a dimming overlay and shuts the
 * application down unless the dialog returns true; on acceptance it writes the marker first. The
 * start button opens SNWindows and closes this window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelriDor
{
    /// <summary>
    /// Interaction logic for BeforeYouBeginPage.xaml
    /// </summary>
    public partial class BeforeYouBeginPage : Window
    {
        public BeforeYouBeginPage()
        {
            InitializeComponent();
            // The version is read from assembly metadata, so the displayed text follows each
            // build's version number.
            textBlockCopyRight.Text = "Copyright ©2026 Privobex Recovery Media Utility " 
                                      + "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string dirPath = @"C:\ProgramData\Privobex\GRMU20"; // 指定資料夾路徑
            string fileName = "LicenseeAgreemnet_" + version + ".yes";       // 要檢查的檔案名稱
            // 用 Combine 組出完整檔案路徑
            string filePath = System.IO.Path.Combine(dirPath, fileName);

            if (File.Exists(filePath))
            {
                SNWindows.SetLicenseAccepted();
            }
            else 
            {
                LicenseAgreementPage LicenseAgreementPageWindow = new LicenseAgreementPage();
                // ShowDialog returns false or null when the dialog closes without DialogResult set
                // to true, and both end the application before any marker is written.
                if (ShowDialogWithOverlay(LicenseAgreementPageWindow) != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    // The marker keeps this version from asking again.
                    Directory.CreateDirectory(dirPath);
                    File.WriteAllText(filePath, "");
                    SNWindows.SetLicenseAccepted();
                    return;
                }
            }
        }
        /// <summary>
        /// Shows the dialog modally with the overlay dimming this window until it closes, then
        /// passes back its result.
        /// </summary>
        private bool? ShowDialogWithOverlay(Window dialog)
        {
            OverlayBackground.Visibility = Visibility.Visible;  // 顯示遮罩
            dialog.Owner = this;                                // 設定 Owner
            bool? result = dialog.ShowDialog();                 // 顯示彈窗並等待
            OverlayBackground.Visibility = Visibility.Collapsed;// 關閉彈窗後隱藏遮罩
            return result;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void HelpBTN_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to launch the help page is swallowed, so the button then does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://recovery-utility.example/help/") { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            SNWindows SNWindowObject = new SNWindows();
            SNWindowObject.Show();
            this.Close();
            return;
        }
    }
}
