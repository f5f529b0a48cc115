/*
 * Drives the recording screen: it lists nearby sensors in Sensors, starts and stops a recording
 * session and shows how many records still wait to sync. Outside a session the BLE scanner feeds
 * the list, and during one an Android foreground service is started. When UTI.CheckIfDeviceFake
 * returns true, a timer that invents readings takes the place of both. The session flag and start
 * time are kept in Preferences so RestoreRecordingState can bring the UI back. IsRecording is the
 * shared switch that StartScanningOnly and StopScanningOnly check, so the order in which it is set
 * matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ObdaLia.Platforms.Android.Bluetooth;
using ObdaLia.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Linq;
using System.Timers;
using Android.Content;
using Android.OS;
using ObdaLia.Models;
using Timer = System.Timers.Timer;
namespace ObdaLia.ViewModels
{
    public class RecordingPageViewModel : BindableObject
    {
        /// <summary>
        /// Stores value and raises PropertyChanged only when it differs from storage by Equals,
        /// returning whether it changed. Only ElapsedTimeDisplay uses it; the other setters notify
        /// on every assignment.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value,
            [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Passed to Permissions.RequestAsync by CheckAllPermissionsAsync.
        /// </summary>
        public class BluetoothPermission : Permissions.BasePlatformPermission
        {
            // Οι άδειες Bluetooth υπάρχουν από το Android 12 (API 31)
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
            Build.VERSION.SdkInt >= BuildVersionCodes.S ?
            [
                ("android.permission.BLUETOOTH_SCAN",true),
                ("android.permission.BLUETOOTH_CONNECT",true),
                ("android.permission.BLUETOOTH_ADVERTISE",true)
            ] : [];
        }

        private readonly SyncService _syncService;
        private BleScanService _bleService;
        private Timer? _fakeBleTimer;
        private bool _isRecording;
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                _isRecording = value;
                OnPropertyChanged();
            }
        }
        private int _pendingSyncCount;
        public int PendingSyncCount
        {
            get => _pendingSyncCount;
            set
            {
                _pendingSyncCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PendingSyncCountColor)); // Απαραίτητο για το label χρώμα!
            }
        }

        /// <summary>
        /// Orange while any record is unsynced and green at zero, so a count of 3 gives Orange.
        /// </summary>
        public Color PendingSyncCountColor =>
            PendingSyncCount > 0 ? Colors.Orange : Colors.Green;



        /// <summary>
        /// Read once for the type; in fake mode _bleService is never created, so the code reaches
        /// it only behind isFake checks or null-conditional calls.
        /// </summary>
        private static bool isFake = UTI.CheckIfDeviceFake();
        public ObservableCollection<SensorLog> Sensors { get; } = new();

        private readonly SemaphoreSlim _syncSemaphore = new(1, 1);
        private readonly List<SensorLog> _pendingLogs = new();
        public Command ToggleRecordingCommand { get; }

        private DateTime _startTime;
        private Timer? _durationTimer;
        /// <summary>
        /// MAC values put on invented readings; each fake timer tick sends one reading for each of
        /// these three entries.
        /// </summary>
        private readonly string[] _fakeSensors = { "ME9:AC:23:3F:A8:C9:13", "FAKE:02", "FAKE:03" };
        private readonly Random _random = new();
        private string _startTimeDisplay = "--:--";
        public string StartTimeDisplay
        {
            get => _startTimeDisplay;
            set { _startTimeDisplay = value; OnPropertyChanged(nameof(StartTimeDisplay)); }
        }

        private string _elapsedTimeDisplay = "00:00:00";
        public string ElapsedTimeDisplay
        {
            get => _elapsedTimeDisplay;
            set => SetProperty(ref _elapsedTimeDisplay, value);
        }

        public RecordingPageViewModel(SyncService syncService)
        {
            _syncService = syncService;

            if (!isFake)
            {
                 _bleService = new BleScanService(Android.App.Application.Context);
                            // Scanner readings reach the list only outside a session; while
                            // recording, the list is fed by "NewBleData" messages alone.
                            _bleService.OnSensorDetected += log =>
                            {

                                // Αν ΔΕΝ είμαστε σε εγγραφή, απλά δείξε το στην UI χωρίς να φύγει για Sync
                                if (!IsRecording)
                                {
                                    OnNewBleData(this, log);
                                }
                            };

            }

            ToggleRecordingCommand = new Command(async () => await ToggleRecording());

            // Fake timer ticks and any other "NewBleData" sender land in OnNewBleData.
            MessagingCenter.Subscribe<object, SensorLog>(this, "NewBleData", (sender, log) => OnNewBleData(sender, log));
            // Any "ServiceStatusChanged" sender can set IsRecording; the flag is set on the main
            // thread because bound UI reads it.
            MessagingCenter.Subscribe<object, bool>(this, "ServiceStatusChanged", (sender, running) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsRecording = running;
                });
            });
        }

        /// <summary>
        /// Restores first so that StartScanningOnly sees IsRecording true after a saved session and
        /// leaves the scanner off.
        /// </summary>
        public async Task InitializeAsync()
        {
            RestoreRecordingState();
            await UpdatePendingCount();
            await StartScanningOnly();
        }

        /// <summary>
        /// Acts only when Preferences hold IsRecording true and the in-memory flag is still false;
        /// it rebuilds just the start time, the flag and the duration timer.
        /// </summary>
        public void RestoreRecordingState()
        {
            // Έλεγχος αποθήκευσης
            bool wasRecording = Microsoft.Maui.Storage.Preferences.Default.Get("IsRecording", false);

            if (wasRecording)
            {
                if (IsRecording) return; // Αν είναι ήδη ενεργό στη μνήμη, μην το ξαναπειράξεις

                // Φόρτωσε την ώρα
                _startTime = Microsoft.Maui.Storage.Preferences.Default.Get("RecordingStartTime", DateTime.Now);
                // If RecordingStartTime is missing, the default DateTime.Now makes the elapsed
                // time restart from zero.
                StartTimeDisplay = _startTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

                // Ενεργοποίησε την UI
                IsRecording = true;

                // Ξεκίνα Timer
                StartDurationTimer();
            }
        }

        /// <summary>
        /// Stop path: timer, saved state, data source, flag, idle scan, then sync. Start path:
        /// Bluetooth on, permissions, battery exemption, optional location, stop idle scan,
        /// persist, then launch the source and timer.
        /// </summary>
        private async Task ToggleRecording()
        {
            if (IsRecording)
            {
                StopDurationTimer();
                StartTimeDisplay = "";

                // Removing both keys keeps RestoreRecordingState from resuming a session that was
                // ended.
                Microsoft.Maui.Storage.Preferences.Default.Remove("IsRecording");
                Microsoft.Maui.Storage.Preferences.Default.Remove("RecordingStartTime");

                if (isFake)
                    StopFakeBleLoop();
                else
                    StopAndroidService();
                // Must be false before StartScanningOnly, which returns at once while IsRecording
                // is true.
                IsRecording = false;
                await StartScanningOnly();

                // Sync
                await _syncService.PerformSyncAsync();
                // Read after the sync has finished, so the count reflects its result.
                await UpdatePendingCount();
            }
            else
            {
                // ΕΠΙΒΕΒΑΙΩΣΕ ΟΤΙ ΤΟ BLUETOOTH ΕΙΝΑΙ ON
                if (!isFake && !_bleService.EnsureBluetoothEnabled())
                {
                    // Only on a real device; returning here leaves the flag, Preferences and
                    // scanner as they were.
                    await Application.Current.MainPage.DisplayAlert(
                        "Bluetooth",
                        "Ενεργοποιήστε το Bluetooth για να συνεχίσετε.",
                        "OK");
                    return;
                }

                // ΕΛΕΓΧΟΣ GPS ΑΠΟ THE ΡΥΘΜΙΣΕΙΣ
                bool useLocationSetting = Preferences.Default.Get("GpsEnabled", false);

                // 1. ΠΡΩΤΗ ΕΛΕΓΧΟΣ - ΟΛΕΣ ΟΙ ΑΔΕΙΕΣ ΜΑΖΙ
                var basePermission = await CheckAllPermissionsAsync();

                // Only a failed Bluetooth or location request stops the start; the notification
                // request does not count.
                if (basePermission != PermissionStatus.Granted)
                {
                    await Application.Current.MainPage.DisplayAlert("Σφάλμα", "Απαιτούνται άδειες για την καταγραφή.", "OK");
                    return;
                }
                // Runs only after permissions pass and never blocks the start, whatever the user
                // answers.
                await RequestIgnoreBatteryOptimizationsAsync();

                // 2. ΕΛΕΓΧΟΣ LOCATION - ΜΟΝΟ ΑΝ ΠΡΕΠΕΙ
                bool hasGps = false;
                // hasGps stays false when the GpsEnabled setting is off; it only becomes the
                // has_gps_permission extra of the service.
                if (useLocationSetting)
                {
                    hasGps = await CheckAndRequestLocationPermission();
                    // Αν ΔΕΝ δώσει GPS, συνεχίζουμε χωρίς
                    // (διαφορετικά θα αποτυγχάνει πάντα)
                }


                // Διακοπή περιοδικής σάρωσης
                StopScanningOnly();
                // 3. ΕΚΚΙΝΗΣΗ ΚΑΤΑΓΡΑΦΗΣ
                _startTime = DateTime.Now;
                // StopScanningOnly above ran while IsRecording was still false, since it returns
                // early once recording; the start time is saved so RestoreRecordingState can read
                // it back.
                StartTimeDisplay = _startTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                Microsoft.Maui.Storage.Preferences.Default.Set("IsRecording", true);
                Microsoft.Maui.Storage.Preferences.Default.Set("RecordingStartTime", _startTime);
                // Drops idle scan entries so the list holds only readings from this session.
                Sensors.Clear();

                await Task.Delay(500);
                if (isFake)
                {
                    StartFakeBleLoop();
                    StartDurationTimer();
                    IsRecording = true;
                }
                else
                {
                    StartAndroidService(hasGps);
                    StartDurationTimer();
                    IsRecording = true;
                }
                // Not awaited: the command returns while the sync is still running.
                _ = _syncService.PerformSyncAsync();


            }
        }

        /// <summary>
        /// Merges one reading into Sensors by Mac: a known entry is updated in place, a new MAC is
        /// appended as a copy named by Globals.GetDeviceNameByMac, then stale entries are dropped.
        /// All of it runs on the main thread because Sensors is bound to the UI.
        /// </summary>
        private void UpdateUI(SensorLog log)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var sensor = Sensors.FirstOrDefault(x => x.Mac == log.Mac);
                if (sensor != null)
                {
                    // Ενημέρωση τιμών για υπάρχων
                    sensor.Temperature = log.Temperature;
                    sensor.Moisture = log.Moisture;
                    sensor.Battery = log.Battery;
                    sensor.Timestamp = log.Timestamp;
                }
                else
                {
                    // Προσθήκη νέου στο τέλος (FIFO)
                    Sensors.Add(new SensorLog
                    {
                        Mac = log.Mac,
                        DevName = Globals.GetDeviceNameByMac(log.Mac),
                        Temperature = log.Temperature,
                        Moisture = log.Moisture,
                        Battery = log.Battery,
                        Timestamp = log.Timestamp
                    });
                }
                // Stale entries go only when some reading arrives; if every sensor falls silent,
                // the list keeps its last values.
                CleanOldSensors(15);

            });

        }

        // Βοηθητική μέθοδος για διαγραφή παλιών (Από το timestamp που έχει η κάθε ένδειξη)
        private void CleanOldSensors(int timeoutSeconds)
        {
            // With timeout 15 and now 10:00:20 the threshold is 10:00:05, so an entry stamped
            // 10:00:04 is removed and one stamped 10:00:05 stays.
            var threshold = DateTime.Now.AddSeconds(-timeoutSeconds);
            // Βρες αυτούς που ΔΕΝ έχουν ανανεωθεί για πάνω από 15 δευτερόλεπτα
            var oldItems = Sensors.Where(s => s.Timestamp < threshold).ToList();

            // oldItems was copied with ToList first, since removing from Sensors while Where still
            // enumerates it would throw.
            foreach (var item in oldItems)
            {
                Sensors.Remove(item);
            }
        }

        // Helper για να ανεβάσει pending counter
        public async Task UpdatePendingCount()
        {
            try
            {
                // A failed query is swallowed and PendingSyncCount keeps its previous value.
                var count = await _syncService.GetUnsyncedCountAsync();

                // Tο UI να γίνει update στο main thread
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    PendingSyncCount = count;
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing during a session; in fake mode it restarts the 3 s invented-reading loop
        /// instead of the scanner.
        /// </summary>
        public async Task StartScanningOnly()
        {

            if (IsRecording) return; // Αν τρέχει η καταγραφή, την αφήνουμε να δουλέψει
            if (isFake)
            {
                StartFakeBleLoop();
                return;
            }

            // Android
            _bleService?.StartScan();
        }

        /// <summary>
        /// Also a no-op while IsRecording is true, which is why ToggleRecording calls it before
        /// setting the flag.
        /// </summary>
        public void StopScanningOnly()
        {
            if (IsRecording) return; // Μην το σταματήσεις αν μαζεύει δεδομένα!
            if (isFake)
            {
                StopFakeBleLoop();
                return;
            }

            // Android
            _bleService?.StopScan();

        }

        /// <summary>
        /// The previous timer is stopped and disposed first, so a restore followed by a new start
        /// never leaves two timers writing the display.
        /// </summary>
        private void StartDurationTimer()
        {
            _durationTimer?.Stop();
            _durationTimer?.Dispose();

            _durationTimer = new Timer(1000); // 1 δευτερόλεπτο
            _durationTimer.Elapsed += async (s, e) =>
            {
                var duration = DateTime.Now - _startTime;
                // The hours, minutes and seconds parts of the TimeSpan: 1 h 2 min 3 s shows as
                // 01:02:03.
                ElapsedTimeDisplay = duration.ToString(@"hh\:mm\:ss");

                // Periodic pending refresh (κάθε 5 δευτερόλεπτα)
                if (DateTime.Now.Second % 5 == 0)
                {
                    // Runs on the tick whose wall-clock second is 0, 5, 10 and so on, so roughly
                    // every fifth tick.
                    await UpdatePendingCount();
                }
            };
            _durationTimer.Start();
        }

        private void StopDurationTimer()
        {
            _durationTimer?.Stop();
            _durationTimer?.Dispose();
            _durationTimer = null;
            ElapsedTimeDisplay = "00:00:00";
        }


                /// <summary>
                /// Requests the Bluetooth set, then foreground location, and returns the first
                /// status that is not Granted. On Android 13 and up, notifications are also
                /// requested but their result is ignored, so Granted comes back once the first two
                /// pass.
                /// </summary>
                private async Task<PermissionStatus> CheckAllPermissionsAsync()
                {
                    // 1. Έλεγχος Bluetooth (Android 12+)
                    // Σημείωση: Στο Android 13 το Location είναι υποχρεωτικό για scan, στα νεότερα όχι.
                    var btStatus = await Permissions.RequestAsync<BluetoothPermission>();
                    if (btStatus != PermissionStatus.Granted) return btStatus;

                    // 2. Έλεγχος Location (Πάντα απαραίτητο για τον Foreground Service location)
                    var locStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    if (locStatus != PermissionStatus.Granted) return locStatus;

                    // 3. Αίτημα Notifications (Android 13+ - για να βλέπει ο χρήστης την εγγραφή)
                    if (DeviceInfo.Version.Major >= 13)
                    {
                        await Permissions.RequestAsync<Permissions.PostNotifications>();
                    }

                    return PermissionStatus.Granted;
                }

        // Create a dedicated LocationPermission check
        private async Task<bool> CheckAndRequestLocationPermission()
        {
            // Shows the system prompt only when not already granted; any other final status gives
            // false.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            return status == PermissionStatus.Granted;
        }


        /// <summary>
        /// The service is addressed by package and class name, so this string must match its
        /// registered name; from API 26 (O) the foreground variant is used.
        /// </summary>
        private void StartAndroidService(bool hasGps)
        {
            var context = Android.App.Application.Context;
            var intent = new Intent();
            intent.SetComponent(new Android.Content.ComponentName(context.PackageName, "com.company.obdalia.BleScanForegroundService"));

            // ΣΤΕΙΛΕ ΤΗΝ ΕΝΔΕΙΞΗ
            intent.PutExtra("has_gps_permission", hasGps);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                context.StartForegroundService(intent);
            }
            else
            {
                context.StartService(intent);
            }
        }

        private void StopAndroidService()
        {
            var context = Android.App.Application.Context;
            var intent = new Intent();
            intent.SetComponent(new Android.Content.ComponentName(context.PackageName, "com.company.obdalia.BleScanForegroundService"));
            context.StopService(intent);
        }

        /// <summary>
        /// Asks only when the app is not yet exempt and a main page can show the dialog; on
        /// ΡΥΘΜΙΣΕΙΣ it opens the system exemption prompt for this package.
        /// </summary>
        private async Task RequestIgnoreBatteryOptimizationsAsync()
        {
            var context = Android.App.Application.Context;
            var pm = (PowerManager)context.GetSystemService(Context.PowerService);

            if (pm != null && !pm.IsIgnoringBatteryOptimizations(context.PackageName))
            {
                var page = Application.Current?.MainPage;
                if (page != null)
                {
                    bool go = await page.DisplayAlert(
                        "Μπαταρία",
                        "Η εφαρμογή χρειάζεται άδεια για να λειτουργεί στο παρασκήνιο χωρίς διακοπές.",
                        "ΡΥΘΜΙΣΕΙΣ", "ΑΚΥΡΟ");
                    if (go)
                    {
                        var intent = new Intent("android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS");
                        intent.SetData(Android.Net.Uri.Parse("package:" + context.PackageName));
                        // Needed because the activity is started from the application context, not
                        // from an activity.
                        intent.SetFlags(ActivityFlags.NewTask);
                        context.StartActivity(intent);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces any running fake loop, then every 3 s sends one invented reading per
        /// _fakeSensors entry through the same "NewBleData" path as real data.
        /// </summary>
        private void StartFakeBleLoop()
                {
                    StopFakeBleLoop();
                    _fakeBleTimer = new Timer(3000);
                    _fakeBleTimer.Elapsed += (s, e) =>
                    {
                        foreach (var mac in _fakeSensors)
                        {
                            // Temperature falls in [20, 30) and moisture is a whole number from 30
                            // to 69, since Next(0, 40) excludes 40; NextDouble 0.5 gives 25
                            // degrees.
                            var fakeLog = new SensorLog
                            {
                                Mac = mac,
                                Temperature = 20 + _random.NextDouble() * 10,
                                Moisture = 30 + _random.Next(0, 40),
                                Battery = 90,
                                Timestamp = DateTime.Now
                            };

                            // Εδώ καλείς το OnNewBleData σου
                            MessagingCenter.Send<object, SensorLog>(this, "NewBleData", fakeLog);
                        }
                    };
                    _fakeBleTimer.Start();
                }

                /// <summary>
                /// Only stops the timer; the next StartFakeBleLoop replaces the instance.
                /// </summary>
                private void StopFakeBleLoop()
                {
                    _fakeBleTimer?.Stop();
                }
        /// <summary>
        /// sender is ignored; the reading is queued to the main thread and UpdateUI queues its own
        /// main-thread work again.
        /// </summary>
        private void OnNewBleData(object? sender, SensorLog log)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateUI(log);
            });
        }

        /// <summary>
        /// Passes each reading held in _pendingLogs through UpdateUI, then empties the list.
        /// </summary>
        public void FlushPendingLogs()
        {
            foreach (var log in _pendingLogs)
            {
                UpdateUI(log);
            }
            _pendingLogs.Clear();
        }
    }
}
