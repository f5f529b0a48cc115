/*
 * Bottom navigation bar that highlights one of four sections and routes taps to absolute Shell
 * pages. The selected section lives in the shared Globals.ActiveFooterPage string, not in this
 * control, so every footer instance reads the same value. Tap handlers write that string and then
 * navigate. UpdateVisualState recolors labels and icons by comparing the string against the same
 * literals the handlers write.
 */
using Solvotor.Core;

namespace ObdaLia.UI
{
    public partial class CustomFooter : ContentView
    {
        /// <summary>
        /// The setter writes the shared value and immediately recolors this instance.
        /// </summary>
        public string ActivePage
        {
            get => Globals.ActiveFooterPage;
            set
            {
                Globals.ActiveFooterPage = value;
                UpdateVisualState();
            }
        }

        public CustomFooter()
        {
            InitializeComponent();
            UpdateVisualState();
            // This keeps every footer in step when the shared selection changes elsewhere, since
            // each instance subscribes here.
            Globals.OnFooterPageChanged += () => UpdateVisualState();
        }

        private async void OnSensorsTapped(object sender, EventArgs e)
        {
            // Setting Globals directly skips the ActivePage setter, so this footer is recolored
            // only through the OnFooterPageChanged subscription.
            Globals.ActiveFooterPage = "Sensors";
            await Shell.Current.GoToAsync("///DevicesPage");
        }

        private async void OnRecordingTapped(object sender, EventArgs e)
        {
            Globals.ActiveFooterPage = "Recording";
            await Shell.Current.GoToAsync("///RecordingPage");
        }

        // Σε επίπεδο Shell 
        private async void OnLiveDataTapped(object sender, EventArgs e)
        {
            Globals.ActiveFooterPage = "LiveView"; // να αλλάξει το "active state" στα εικονίδια του footer
            // The route name differs from the "LiveView" key, which only has to match the literal
            // in UpdateVisualState.
            await Shell.Current.GoToAsync("///OnLineDataPage");
        }

        private async void OnLiveDataTapped_old(object sender, EventArgs e)
        {
            string _customerId = Microsoft.Maui.Storage.Preferences.Default.Get(ENPrefs.CustomerID.ToString(), "") ?? "";
            string _uid = Microsoft.Maui.Storage.Preferences.Default.Get(ENPrefs.UserID.ToString(), "") ?? "";
            string LiveViewUrl = "https://status.example/status.aspx?TransID=@custid&uID=@uid";
            if (string.IsNullOrWhiteSpace(LiveViewUrl))
            {
                await Shell.Current.DisplayAlert("Σφάλμα", "LiveViewUrl δεν έχει τιμή", "OK");
                return;
            }

            // Missing preferences fall back to empty strings, so the placeholders become blank
            // instead of failing.
            var _Url = LiveViewUrl.Replace("@custid", _customerId).Replace("@uid", _uid);
            await OpenBrowserAsync(_Url);
        }

        private async void OnSettingsTapped(object sender, EventArgs e)
        {
            Globals.ActiveFooterPage = "Settings";
            await Shell.Current.GoToAsync("///SettingsPage");
        }

        /// <summary>
        /// For example, "Recording" gives RecordingLabel the green color and RecordingIcon opacity
        /// 1.0, while the other three stay gray at 0.5. An unmatched value leaves all four dimmed.
        /// </summary>
        private void UpdateVisualState()
        {
            var activeColor = Globals.PColorGreen;
            var normalColor = Colors.Gray;

            SensorsLabel.TextColor = (Globals.ActiveFooterPage == "Sensors") ? activeColor : normalColor;
            RecordingLabel.TextColor = (Globals.ActiveFooterPage == "Recording") ? activeColor : normalColor;
            LiveViewLabel.TextColor = (Globals.ActiveFooterPage == "LiveView") ? activeColor : normalColor;
            SettingsLabel.TextColor = (Globals.ActiveFooterPage == "Settings") ? activeColor : normalColor;

            SensorsIcon.Opacity = (Globals.ActiveFooterPage == "Sensors") ? 1.0 : 0.5;
            RecordingIcon.Opacity = (Globals.ActiveFooterPage == "Recording") ? 1.0 : 0.5;
            LiveViewIcon.Opacity = (Globals.ActiveFooterPage == "LiveView") ? 1.0 : 0.5;
            SettingsIcon.Opacity = (Globals.ActiveFooterPage == "Settings") ? 1.0 : 0.5;
        }

        public async Task OpenBrowserAsync(string url)
        {
            try
            {
                // A URL that does not parse as absolute is ignored without any message.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(uri);
                }
            }
            catch
            {
                // Only exceptions thrown while launching reach this alert.
                await Shell.Current.DisplayAlert("Σφάλμα", "Δεν ήταν δυνατό το άνοιγμα της σελίδας.", "OK");
            }
        }
    }
}
