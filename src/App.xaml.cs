using System.Windows;

namespace WelriDor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Not awaited: the lists load while the first window is shown.
            _ = PNValidationService.PreloadAsync();
        }
    }
}
