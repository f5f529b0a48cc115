/*
 * Loads stored preferences into the settings controls each time the page appears, writes them back
 * on save after lower-bound checks, and on a confirmed logout stops background scanning, deletes
 * the local database file and clears every preference. OnAppearing reads the same preference keys
 * that OnSaveSettingsClicked writes, so those key strings must stay matched. The GPS switch
 * depends on a separate permission flag stored as a string.
 */
using ObdaLia.Platforms.Android.Bluetooth;
using ObdaLia.Pages;

namespace ObdaLia.UI
{
    public partial class SettingsPage : ContentPage
    {
        // Σταθερές για τους νέους περιορισμούς
        private const int MinInterval = 60;
        /// <summary>
        /// These minimums only gate saving; values loaded in OnAppearing are shown without being
        /// checked against them.
        /// </summary>
        private const int MinRetention = 1;
        private const int MinSyncInterval = 100;

        public SettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Ορισμός κατάστασης UI GPS βάσει του δικαιώματος χρήσης GPS
            string allowGpsRaw = Preferences.Default.Get(ENPrefs.AllowGps.ToString(), "0");
            // Any stored value other than exactly "1", including the default "0" when the key is
            // absent, counts as not allowed.
            bool isAllowed = allowGpsRaw == "1";

            GpsEnabledSwitch.IsEnabled = isAllowed; // Εφαρμογή απενεργοποίησης στο UI
            // The saved state is applied first and then forced off below when permission is
            // missing, so a stored true still displays as off.
            GpsEnabledSwitch.IsToggled = Preferences.Default.Get("GpsEnabled", false);

            if (!isAllowed)
            {
                GpsEnabledSwitch.IsToggled = false; // force OFF αν δεν έχει δικαίωμα
            }

            CustomerNameLabel.Text = Preferences.Default.Get("CustomerName", "Δεν βρέθηκε όνομα");
            CustomerIdLabel.Text = Preferences.Default.Get("CustomerID", "0");
            // --- ΦΟΡΤΩΣΗ ΠΑΡΑΜΕΤΡΩΝ ---
            int interval = Preferences.Default.Get("RecordingInterval", 240);
            int retention = Preferences.Default.Get("LocalDaysToKeep", 7);
            int apiSyncSeconds = Preferences.Default.Get("ApiSyncInterval", 500);

            // The defaults 240, 7 and 500 apply only when a key has never been saved.
            IntervalEntry.Text = interval.ToString();
            LocalRetentionEntry.Text = retention.ToString();
            ApiSyncIntervalEntry.Text = apiSyncSeconds.ToString();
        }

        private void OnGpsToggled(object sender, ToggledEventArgs e)
        {
            // Toggling stores the value at once, without waiting for the Save button; saving
            // writes the switch state again.
            Preferences.Default.Set("GpsEnabled", e.Value);
        }

        /// <summary>
        /// All three entries must parse as integers, or one generic error is shown and nothing is
        /// saved. Bounds are checked in order and stop at the first failure, so an interval of 30
        /// reports the interval error even if the other values are also too low.
        /// </summary>
        private async void OnSaveSettingsClicked(object sender, EventArgs e)
        {
            // int.TryParse για να επιτρέψουμε στο Entry να είναι κενό προσωρινά
            if (int.TryParse(IntervalEntry.Text, out int interval) &&
                int.TryParse(LocalRetentionEntry.Text, out int keepDays) &&
                int.TryParse(ApiSyncIntervalEntry.Text, out int apiSyncSeconds))
            {
                // Έλεγχος ορίων
                if (interval < MinInterval)
                {
                    await DisplayAlert("Σφάλμα", $"Το διάστημα καταγραφής πρέπει να είναι τουλάχιστον {MinInterval} δευτερόλεπτα.", "OK");
                    return;
                }
                if (keepDays < MinRetention)
                {
                    await DisplayAlert("Σφάλμα", $"Οι ημέρες διατήρησης πρέπει να είναι τουλάχιστον {MinRetention}.", "OK");
                    return;
                }
                if (apiSyncSeconds < MinSyncInterval)
                {
                    await DisplayAlert("Σφάλμα", $"Το διάστημα συγχρονισμού πρέπει να είναι τουλάχιστον {MinSyncInterval}.", "OK");
                    return;
                }

                // Αποθήκευση όλων των ρυθμίσεων τοπικά
                Preferences.Default.Set("RecordingInterval", interval);
                // Writes happen only after every bound passes, so a rejected save leaves all
                // stored settings unchanged.
                Preferences.Default.Set("LocalDaysToKeep", keepDays);
                Preferences.Default.Set("ApiSyncInterval", apiSyncSeconds);
                Preferences.Default.Set("GpsEnabled", GpsEnabledSwitch.IsToggled);

                await DisplayAlert("Επιτυχία", "Οι ρυθμίσεις αποθηκεύτηκαν!", "OK");
            }
            else
            {
                await DisplayAlert("Σφάλμα", "Παρακαλώ εισάγετε έγκυρους ακέραιους αριθμούς.", "OK");
            }
        }

        private async void OnAboutClicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync(nameof(AboutPage));
        }

        private async void OnLogoutClicked(object sender, EventArgs e)
        {
            bool confirm = await DisplayAlert("Έξοδος", "Θέλετε να αποσυνδεθείτε; Η τρέχουσα καταγραφή (αν υπάρχει) θα επηρεαστεί και θα διαγραφούν όλα τα δεδομένα", "Ναι", "Όχι");
            if (confirm)
            {
                // 1. Σταμάτημα Υπηρεσιών
                MessagingCenter.Send<object>(this, "StopServiceForce");
                // The message goes out first for any subscribers, then the Android foreground scan
                // service is stopped directly through the platform context.
                var context = Android.App.Application.Context;
                var serviceIntent = new Android.Content.Intent(context, typeof(BleScanForegroundService));
                context.StopService(serviceIntent);

                // 2. Εξαναγκαστική διαγραφή της βάσης δεδομένων μόνο σε αυτή την περίπτωση
                string dbPath = Path.Combine(FileSystem.AppDataDirectory, "EstiaLocal.db3");
                // Deletion errors are swallowed, so logout continues even when the file cannot be
                // removed and the database remains.
                try
                {
                    if (File.Exists(dbPath))
                    {
                        File.Delete(dbPath);
                    }
                }
                catch
                {
                }

                // 3. Εκκαθάριση και επιστροφή στο Login
                Preferences.Default.Clear();
                // Replacing the main page with a fresh login page discards the current navigation
                // stack.
                Application.Current.MainPage = new NavigationPage(new LoginPage());
            }
        }
    }
}
