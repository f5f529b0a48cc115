/*
 * Shows the app's version string in a label and, through three tap handlers, passes fixed web and
 * mail targets to the system launcher so they open outside the app.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace ObdaLia.Pages
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            // This must run first because it builds the XAML-declared controls, and VersionLabel
            // only exists after this call.
            InitializeComponent();

            // Fetch and display version dynamically
            VersionLabel.Text = AppInfo.Current.VersionString;
        }

        private async void OnWebsiteTapped(object sender, EventArgs e)
        {
            await Launcher.Default.OpenAsync("https://www.contoso.example");
        }

        private async void OnPrivacyTapped(object sender, EventArgs e)
        {
            await Launcher.Default.OpenAsync("https://estia.contoso.example/privacy");
        }

        private async void OnSupportTapped(object sender, EventArgs e)
        {
            await Launcher.Default.OpenAsync("mailto:support@contoso.example");
        }
    }
}
