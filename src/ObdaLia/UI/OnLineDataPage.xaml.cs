using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace ObdaLia.UI;

public partial class OnLineDataPage : ContentPage
{
    /// <summary>
    /// Set by LoadPage; the navigation filter always lets exactly this URL through.
    /// </summary>
    private string TargetUrl; // Το URL που θα θεωρείται αποδεκτό

    public OnLineDataPage()
    {
        InitializeComponent();
        // Runs here once and again on each refresh, rebuilding the URL from the current
        // preferences.
        LoadPage(); // Καλούμε τη μέθοδο φόρτωσης
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Show pull-to-refresh spinner on entry
        RefreshContainer.IsRefreshing = true;
    }

    private async void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
    {
        // Το e.Result είναι το αποτέλεσμα της πλοήγησης
        // WebNavigationResult.Success σημαίνει ότι έγινε πλήρης φόρτωση
        if (e.Result == WebNavigationResult.Success)
        {
            try
            {
                // Στέλνουμε την εντολή CSS inline μέσα στην JS
                string hideScript = @"
                // Κρύβει το footer
                var footer = document.getElementById('head_dFooter');
                if (footer) { footer.style.display = 'none'; }

                // Κρύβει το header (ή όποιο άλλο ID θέλεις)
                var header = document.getElementById('head_dHead');
                if (header) { header.style.display = 'none'; }
            ";

                // Εκτέλεση της JS στο περιεχόμενο του WebView
                await MyWebView.EvaluateJavaScriptAsync(hideScript);
            }
            catch (Exception)
            {
                // Αντιμετώπιση τυχόν σφαλμάτων εκτέλεσης JS
            }
        }
    }

    private void LoadPage()
    {
        var current = Connectivity.Current.NetworkAccess;

        // Retrieve the customer and user IDs
        string custId = Preferences.Default.Get(ENPrefs.CustomerID.ToString(), "") 
                        ?? "";
        // Missing ids become empty strings, so the placeholders are removed rather than left in
        // the URL.
        string userId = Preferences.Default.Get(ENPrefs.UserID.ToString(), "") 
                        ?? "";

        // Build URL from the placeholders
        TargetUrl = Globals.LiveViewUrl
            .Replace("@custid", custId)
            .Replace("@uid", userId);

        // Replace swaps every occurrence, case-sensitively: "?c=@custid&u=@uid" with ids 12 and 5
        // gives "?c=12&u=5".
        if (current == NetworkAccess.Internet)
        {
            NoInternetLayout.IsVisible = false;
            MyWebView.IsVisible = true;
            MyWebView.Source = TargetUrl;
        }
        else
        {
            MyWebView.IsVisible = false;
            NoInternetLayout.IsVisible = true;
            RefreshContainer.IsRefreshing = false;
        }
    }

    private void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
    {
        // Αν ο χρήστης προσπαθεί να πάει στο αρχικό URL, το επιτρέπουμε πάντα
        if (e.Url == TargetUrl)
        {
            return; 
        }

        // Αν ο χρήστης προσπαθεί να φύγει, ελέγχουμε το Host (domain)
        // Δημιουργούμε αντικείμενα Uri για ασφαλή έλεγχο
        try 
        {
            var allowedUri = new Uri(TargetUrl);
            // The Uri constructor throws on relative or malformed addresses, so the catch below
            // blocks them.
            var requestedUri = new Uri(e.Url);

            // Συγκρίνουμε το Host
            if (requestedUri.Host != allowedUri.Host)
            {
                // Only the host is compared: any path or scheme on the same host passes, a
                // subdomain does not.
                e.Cancel = true; // Ματαίωση πλοήγησης αν είναι άλλο domain
            }
        }
        catch 
        {
            e.Cancel = true; // Αν υπάρχει σφάλμα στο URL, το μπλοκάρουμε
        }
    }

    private async void OnRefreshViewRefreshing(object sender, EventArgs e)
    {
        LoadPage();
        // LoadPage returns before the page has loaded, so the spinner is simply held for one
        // second.
        await Task.Delay(1000);
        RefreshContainer.IsRefreshing = false;
    }

    private void OnRefreshClicked(object sender, EventArgs e)
    {
        LoadPage();
    }
}
