// Platforms/Android/ViewModels/SensorScanViewModel.cs
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObdaLia.Services;
using ObdaLia.Models;

namespace ObdaLia.ViewModels
{
    /// <summary>
    /// Lists sensors found by an IBleScanService resolved through DependencyService.
    /// </summary>
    public class SensorScanViewModel : BindableObject
    {
        private readonly IBleScanService? _bleService;
        private bool _isScanning;

        public ICommand ToggleScanCommand { get; }
        public bool IsScanning
        {
            get => _isScanning;
            set { _isScanning = value; OnPropertyChanged(); }
        }
        public ObservableCollection<SensorLog> Sensors { get; } = new();

        public SensorScanViewModel()
        {
            // When no implementation is registered, _bleService stays null and ToggleScan does
            // nothing.
            _bleService = DependencyService.Get<IBleScanService>();
            if (_bleService != null)
            {
                _bleService.OnSensorDetected += OnSensorDetected;
            }

            ToggleScanCommand = new Command(async () => await ToggleScan());

        }

        private void OnSensorDetected(SensorLog log)
        {
            // Merged by Mac: a known entry gets the new values, and an unknown MAC adds the
            // incoming log object itself, not a copy.
            var existing = Sensors.FirstOrDefault(s => s.Mac == log.Mac);
            if (existing != null)
            {
                existing.Temperature = log.Temperature;
                existing.Moisture = log.Moisture;
                existing.Battery = log.Battery;
                existing.Timestamp = log.Timestamp;
            }
            else
            {
                Sensors.Add(log);
            }
        }

        private async Task ToggleScan()
        {
            if (_bleService == null) return;
            if (IsScanning)
            {
                _bleService.StopScan();
                IsScanning = false;
            }
            else
            {
                // Starting clears earlier results so the list holds only sensors seen in this
                // scan.
                Sensors.Clear();
                _bleService.StartScan(5, 5);
                IsScanning = true;
            }
            // ToggleScan has no asynchronous work; this await only keeps the async Task shape.
            await Task.CompletedTask;
        }

    }
}
