using ObdaLia.UI;
using ObdaLia.Services;
using ObdaLia.Platforms.Android;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace ObdaLia
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        public App(Services.SyncService syncService)
        {
            InitializeComponent();
            // Έλεγχος αν ο χρήστης είναι ήδη συνδεδεμένος
            CheckLoginStatus();

            // Not awaited, so the constructor returns and the first page shows while the sync is
            // still running.
            syncService.PerformSyncAsync();
        }
        private void CheckLoginStatus()
        {
            // Ο "φρουρός" που ελέγχει την ταυτότητα του κινητού
            var currentDeviceId = Globals.GetAndroidUniqueId();
            var savedCustomerId = Preferences.Default.Get("CustomerID", string.Empty);
            var registeredDeviceId = Preferences.Default.Get(ENPrefs.DeviceID.ToString(), string.Empty);

            // Both a saved customer and a matching device id are needed; otherwise every stored
            // preference is cleared before login.
            if (!string.IsNullOrEmpty(savedCustomerId) && currentDeviceId == registeredDeviceId)
            {
                // ΕΙΣΑΙ ΕΣΥ: Σε ξαναπαμε στο AppShell
                MainPage = new AppShell();
            }
            else
            {
                // ΔΕΝ ΕΙΣΑΙ ΕΣΥ ή ΔΕΝ ΕΙΣΑΙ ΣΥΝΔΕΔΕΜΕΝΟΣ: Καθαρισμός και Login
                Preferences.Default.Clear();
                MainPage = new NavigationPage(new LoginPage());
            }
        }
    }
}
