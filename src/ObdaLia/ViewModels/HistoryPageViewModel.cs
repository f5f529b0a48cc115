/*
 * History view model that receives a sensor MAC and device name as Shell query parameters "mac"
 * and "DevName" and fills HistoryPoints from LocalDbService. Setting SensorMac sets IsRefreshing;
 * LoadHistory reads the points for that MAC, replaces the collection's contents, clears
 * IsRefreshing and shows an alert if loading throws.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Solvotor.Core.Models;
using ObdaLia.Services;

namespace ObdaLia.ViewModels
{
    [QueryProperty(nameof(SensorMac), "mac")]
    [QueryProperty(nameof(SensName), "DevName")]
    public class HistoryPageViewModel : BindableObject
    {
        private readonly LocalDbService _dbService = new();
        private string? _sensorMac;
        private string? _devName;
        private bool _isRefreshing;

        public ObservableCollection<SensorDataPoint> HistoryPoints { get; } = new();

        public string? SensorMac
        {
            get => _sensorMac;
            set
            {
                _sensorMac = value;
                OnPropertyChanged(nameof(SensorMac));
                IsRefreshing = true; // το RefreshView εκτελεί το LoadHistoryCommand
            }
        }

        // Παροχή ονόματος από Shell στο ViewModel
        public string? SensName
        {
            get => _devName;
            set
            {
                _devName = value;
                OnPropertyChanged(nameof(SensName));
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public ICommand LoadHistoryCommand { get; }

        public HistoryPageViewModel()
        {
            LoadHistoryCommand = new Command(async () => await LoadHistory());
        }

        public async Task LoadHistory()
        {
            // With no MAC there is nothing to query, so the method returns without touching
            // IsRefreshing or the list.
            if (string.IsNullOrEmpty(SensorMac)) return;

            IsRefreshing = true;

            try
            {
                var points = await _dbService.GetPointsByMacAsync(SensorMac);

                // Cleared only after the query succeeds, so a failed load leaves the previous
                // points in place.
                HistoryPoints.Clear();
                foreach (var p in points)
                {
                    HistoryPoints.Add(p);
                }
            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Σφάλμα", "Δεν ήταν δυνατή η φόρτωση του ιστορικού.", "OK");
            }
            finally
            {
                // Runs whether the load succeeded or threw, so IsRefreshing is reset in both
                // cases.
                IsRefreshing = false;
            }
        }
    }
}
