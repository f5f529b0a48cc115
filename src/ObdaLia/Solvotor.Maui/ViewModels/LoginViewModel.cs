/*
 * Backs the login form: Username and Password raise PropertyChanged on every set so bindings stay
 * current, and LoginCommand runs ExecuteLogin. ExecuteLogin sends both values through ApiService
 * and, on a response with Status 0, saves the customer id and company name to preferences and
 * greets the user; otherwise it shows an error alert.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ObdaLia.Services;
using Solvotor.Core.Models;

namespace Solvotor.Maui.ViewModels;

public class LoginViewModel : INotifyPropertyChanged
{
    private string _username;
    private string _password;
    private readonly ApiService _apiService;

    public string Username
    {
        get => _username;
        set { _username = value; OnPropertyChanged(); }
    }

    public string Password
    {
        get => _password;
        set { _password = value; OnPropertyChanged(); }
    }

    public ICommand LoginCommand { get; }

    public LoginViewModel()
    {
        _apiService = new ApiService();
        LoginCommand = new Command(ExecuteLogin);
    }

    private async void ExecuteLogin()
    {
        // Empty or whitespace-only fields return silently, with no request and no alert.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            return;

        var request = new LoginRequest { Username = Username, Password = Password };
        var response = await _apiService.LoginAsync(request);

        // A null response and any non-zero Status both end in the same wrong-credentials alert.
        if (response != null && response.Status == 0)
        {
            Preferences.Default.Set("CustomerId", response.CustomerId);
            Preferences.Default.Set("CompanyName", response.CompanyName);

            await Application.Current.MainPage.DisplayAlert("Επιτυχία", $"Καλώς ήρθατε, {response.CompanyName}", "OK");
        }
        else
        {
            await Application.Current.MainPage.DisplayAlert("Σφάλμα", "Λάθος Username ή Password", "OK");
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
