using ObdaLia.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System;
using Solvotor.Core.Models;

namespace ObdaLia.UI;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // Έλεγχος αν έχει γράψει κάτι
        if (string.IsNullOrWhiteSpace(UserEntry.Text) || string.IsNullOrWhiteSpace(PassEntry.Text))
        {
            await DisplayAlert("Προσοχή", "Παρακαλώ συμπληρώστε Όνομα Χρήστη και Κωδικό.", "OK");
            return;
        }

        try
        {
            // Εμφάνισε την περιστροφή και κλείδωσε το κουμπί
            LoadingIndicator.IsRunning = true;
            LoadingIndicator.IsVisible = true;
            // Disabled until the finally block, so repeated taps cannot send parallel logins.
            LoginBtn.IsEnabled = false;

            // Μαζεύουμε τα στοιχεία της συσκευής
            string deviceId = Globals.GetAndroidUniqueId();
            string deviceName = DeviceInfo.Current.Name;

            // Αποθηκεύουμε τα Device Info στο κινητό για να τα χρησιμοποιήσουμε αλλού αν χρειαστεί
            Preferences.Default.Set(ENPrefs.DeviceID.ToString(), deviceId);
            Preferences.Default.Set(ENPrefs.DeviceName.ToString(), deviceName);

            // Δημιουργούμε το Request
            LoginRequest loginReq = new LoginRequest
            {
                Username = UserEntry.Text.Trim(),
                Password = PassEntry.Text,
                DeviceID = deviceId,
                DeviceName = deviceName,
                thVersion = "1"
            };
            // Dictionary.Add throws on a repeated key; the request is new on each tap, so each key
            // is added once.
            loginReq.AdditionalInfo.Add(EnLoginRequestAdditionalInfo.AppVersion.ToString(), AppInfo.Current.VersionString);
            loginReq.AdditionalInfo.Add(EnLoginRequestAdditionalInfo.DeviceID.ToString(), deviceId);
            loginReq.AdditionalInfo.Add(EnLoginRequestAdditionalInfo.DeviceName.ToString(), deviceName);
            // Καλούμε το ApiService μας
            ApiService api = new ApiService();
            LoginResponse? response = await api.LoginAsync(loginReq);

            // A null response and every non-zero status end in the same failure alert.
            if (response != null && response.Status == 0) // 0 = Success
            {
                // ΕΠΙΤΥΧΙΑ! Αποθηκεύουμε το CustomerID για να το στέλνουμε πάντα το επόμενες εντολές
                Preferences.Default.Set("CustomerID", response.CustomerId.ToString());
                Preferences.Default.Set("CustomerName", response.CompanyName); // Αποθηκεύουμε και το όνομα της εταιρείας
                // A missing AllowGPS is stored as "0"; SettingsPage enables the GPS switch only
                // for exactly "1".
                Preferences.Default.Set(ENPrefs.AllowGps.ToString(), response.AdditionalInfo.GetValueOrDefault(EnLoginResponseAdditionalInfo.AllowGPS.ToString(), "0")); // Αποθηκεύουμε αν επιτρέπεται το GPS
                Preferences.Default.Set(ENPrefs.UserID.ToString(), response.UserID.ToString(), "");

                await DisplayAlert("Επιτυχία", $"Καλώς ήρθες {response.CompanyName}", "OK");

                // Replacing MainPage drops the login page, so back navigation cannot return to it.
                Application.Current.MainPage = new AppShell();
            }
            else
            {
                // Λάθος Στοιχεία ή Inactive
                await DisplayAlert("Αποτυχία", "Λάθος στοιχεία σύνδεσης ή ανενεργός χρήστης.", "OK");
            }
        }
        catch (Exception)
        {
            // Πρόβλημα με το Internet ή το Server
            await DisplayAlert("Σφάλμα", "Αδυναμία σύνδεσης με τη βάση δεδομένων. Ελέγξτε το δίκτυό σας.", "OK");
        }
        finally
        {
            // Κρύψε την περιστροφή και ξεκλείδωσε το κουμπί ξανά
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
            LoginBtn.IsEnabled = true;
        }
    }
}
