/*
 * Sets up the main shell: registers the about and history page routes when it is built, then asks
 * the Android update checker to run once on first appearance.
 */
using ObdaLia.Pages;
using ObdaLia.UI;

namespace ObdaLia
{
    public partial class AppShell : Microsoft.Maui.Controls.Shell
    {
        private bool _updateChecked;

        public AppShell()
        {
            InitializeComponent();

            // Εγγραφή διαδρομών σελίδων
            Routing.RegisterRoute(nameof(AboutPage), typeof(AboutPage));
            Routing.RegisterRoute(nameof(HistoryPage), typeof(HistoryPage));
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // OnAppearing can fire again whenever the shell reappears; the flag is set before the
            // activity check, so the update check is attempted only on the first appearance, even
            // if no activity existed then.
            if (_updateChecked)
                return;

            _updateChecked = true;

            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity != null)
            {
                await Platforms.Android.UpdateChecker.CheckForUpdateAsync(activity);
            }
        }
    }
}
