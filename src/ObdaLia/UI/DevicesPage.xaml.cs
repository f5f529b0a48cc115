/*
 * Shows a customer's device list, fetching it from the API when there is internet and caching it
 * as JSON in preferences; otherwise it falls back to that cached copy. Loading runs on each page
 * appearance, on the refresh button and on pull-to-refresh. Tapping a device navigates to the
 * history page, passing its MAC and its description.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using ObdaLia.Services;
using System.Text.Json;
using Solvotor.Core.Models;

namespace ObdaLia.UI;

public partial class DevicesPage : ContentPage
{
    private readonly ApiService _apiService = new();

    public DevicesPage()
    {
        InitializeComponent();
    }


    private async void OnDeviceTapped(object sender, EventArgs e)
    {
        // The tapped element's binding context is the device row. Navigation happens only when the
        // row has a MAC, and the description is URI-escaped so that spaces or ampersands can't
        // break the query string.
        var d = (DeviceInfoDto)((BindableObject)sender).BindingContext;
        if (d != null && !string.IsNullOrEmpty(d.Mac))
            await Shell.Current.GoToAsync($"{nameof(HistoryPage)}?mac={d.Mac}&DevName={Uri.EscapeDataString(d.Description ?? "")}");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadDevices();
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await LoadDevices();
    }



    private async void OnRefreshViewRefreshing(object sender, EventArgs e)
    {
        await LoadDevices();
        // The pull-to-refresh spinner is cleared only once loading has finished, whichever path it
        // took.
        DeviceRefresh.IsRefreshing = false;
    }

    private async Task LoadDevices()
    {
        LoadingIndicator.IsRunning = true;

        // If CustomerID was never stored, it defaults to "0", so the API is queried for customer
        // 0.
        int custId = int.Parse(Preferences.Default.Get("CustomerID", "0"));
        bool hasInternet = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

        if (hasInternet)
        {
            try
            {
                var onlineData = await _apiService.GetDevicesAsync(custId);
                // A null API result, or any exception, falls through to the cached list instead of
                // leaving the list empty.
                if (onlineData != null)
                {
                    // Save to Cache
                    string json = JsonSerializer.Serialize(onlineData);
                    // The cache is overwritten after each successful fetch, so offline use shows
                    // the last online list.
                    Preferences.Default.Set(Globals.LocalDevicesKey, json);

                    DevicesList.ItemsSource = onlineData;
                    LoadingIndicator.IsRunning = false;
                    return;
                }
            }
            catch (Exception ) { /* Fallback to local */  }
        }

        // Fallback: Local Data
        string localJson = Preferences.Default.Get(Globals.LocalDevicesKey, string.Empty);
        if (!string.IsNullOrEmpty(localJson))
        {
            var localData = JsonSerializer.Deserialize<List<DeviceInfoDto>>(localJson);
            DevicesList.ItemsSource = localData;
        }
        else
        {
            // This is reached only when the online load was skipped or failed and nothing has been
            // cached yet.
            await DisplayAlert("Προσοχή", "Απαιτείται σύνδεση στο internet για την πρώτη φόρτωση.", "OK");
        }
        LoadingIndicator.IsRunning = false;
    }
}
