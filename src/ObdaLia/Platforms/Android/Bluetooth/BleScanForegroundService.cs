/*
 * Runs BLE sensor collection as an Android foreground service. Each reading from the scanner can
 * be stamped with a quick GPS fix, is kept as the latest reading for its device address, and is
 * broadcast to the UI. Two background loops then work on that shared state on their own schedules:
 * one writes every device's latest reading to the local database at the recording interval, and
 * the other calls the sync service at the API sync interval. OnCreate wires up the scanner and
 * services, OnStartCommand reads preferences, goes foreground and starts both loops, and OnDestroy
 * cancels the loops and releases the wake lock.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using Solvotor.Core.Models;
using ObdaLia;
using ObdaLia.Models;
using ObdaLia.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Application = Android.App.Application;
using StartCommandResult = Android.App.StartCommandResult;

namespace ObdaLia.Platforms.Android.Bluetooth
{

    /// <summary>
    /// The declared foreground types cover the GPS and BLE work done while the service runs in the
    /// foreground.
    /// </summary>
    [Service(Name = "com.company.obdalia.BleScanForegroundService", ForegroundServiceType = ForegroundService.TypeLocation | ForegroundService.TypeConnectedDevice)]
    public class BleScanForegroundService : Service
    {
        private BleScanService _bleService;
        private SyncService _syncService;
        private LocalDbService _dbService;
        /// <summary>
        /// One token source per loop; OnDestroy cancels both.
        /// </summary>
        private CancellationTokenSource _syncCts;
        private CancellationTokenSource _recordingCts;
        /// <summary>
        /// Read from preferences in OnStartCommand. It gates both the GPS lookup on each packet and
        /// whether coordinates are saved as a data point.
        /// </summary>
        private bool _isGpsEnabledByUser;
        private const string ChannelId = "ble_channel";
        private const int NotificationId = 1001;
        /// <summary>
        /// Seconds between database snapshots; defaults to 240 when the preference is missing.
        /// </summary>
        private int _recordingIntervalSec;
        /// <summary>
        /// Partial wake lock held from OnStartCommand until OnDestroy, so the CPU keeps running the
        /// loops while the screen is off.
        /// </summary>
        private PowerManager.WakeLock _recordingWakeLock;
        /// <summary>
        /// Static, so writes from any instance of this service pass through one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _dbSemaphore = new SemaphoreSlim(1, 1);


        public override void OnCreate()
        {
            base.OnCreate();

            PowerManager pm = (PowerManager)GetSystemService(Context.PowerService);
            _recordingWakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "Solvotor:RecordingWakeLock");

            // Both services come from the MAUI dependency container. If one is not registered it
            // stays null: SaveToLocalDb then returns at once, and the sync loop skips its call.
            _syncService = IPlatformApplication.Current.Services.GetService<SyncService>();
            _dbService = IPlatformApplication.Current.Services.GetService<LocalDbService>();

            try
            {
                _bleService = new BleScanService(this);
                // Each packet is handled asynchronously. With GPS on, the dictionary is updated
                // only after the fix returns or fails, and a failed fix leaves the log's
                // coordinates as they arrived.
                _bleService.OnSensorDetected += async (log) =>
                {
                    if (_isGpsEnabledByUser)
                    {
                        var location = await GetFastLocationAsync();
                        if (location != null)
                        {
                            log.Latitude = location.Latitude;
                            log.Longitude = location.Longitude;
                        }
                    }

                    // Keyed by MAC address, so a new reading overwrites the earlier one and the
                    // recording loop sees only the newest value per device. The dictionary is
                    // concurrent because packet handlers write to it while the recording loop
                    // enumerates it.
                    _latestSensorValues[log.Mac] = log;

                    // MessagingCenter subscribers may update views, so the send is marshalled to
                    // the main thread.
                    MainThread.BeginInvokeOnMainThread(() => {
                        MessagingCenter.Send(this, "NewBleData", log);
                    });
                };
            }
            catch (Exception ex) { }
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Preferences are re-read on each start command, so a restart picks up changed
            // intervals and the current GPS choice.
            _recordingIntervalSec = Preferences.Default.Get<int>("RecordingInterval", 240);
            _isGpsEnabledByUser = Preferences.Default.Get("GpsEnabled", false);

            // The lock is reference-counted by default, so a second acquire would need a second
            // release; this guard keeps repeated start commands from stacking acquires.
            if (!_recordingWakeLock.IsHeld)
            {
                _recordingWakeLock.Acquire();
            }
            // On Android 8 and later the notification below needs its channel to exist first.
            CreateNotificationChannel();

            // Καθορισμός ρητού Intent για να φέρνει το UI μπροστά
            Intent notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            // Αυτόματη επιλογή flags ανάλογα με το Android Version
            var pendingIntentFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S
                ? PendingIntentFlags.Immutable
                : PendingIntentFlags.UpdateCurrent;

            PendingIntent pendingIntent = PendingIntent.GetActivity(
                this, 0, notificationIntent, pendingIntentFlags);

            // SetOngoing keeps the notification from being swiped away while recording.
            // ForegroundServiceImmediate asks the system to show it without the usual deferral.
            var notification = new NotificationCompat.Builder(this, ChannelId)
                .SetContentTitle("Solvotor Sensor Recording")
                .SetContentText(_isGpsEnabledByUser ? "Καταγραφή BLE + GPS ενεργή" : "Καταγραφή BLE ενεργή")
                .SetSmallIcon(17301628)
                .SetContentIntent(pendingIntent)
                .SetOngoing(true)
                .SetPriority((int)NotificationPriority.Max)
                .SetForegroundServiceBehavior(NotificationCompat.ForegroundServiceImmediate)
                .Build();

            // The service is promoted to the foreground before any scanning or loop work starts.
            StartForeground(NotificationId, notification);

            // The scanner is null if its constructor threw in OnCreate; in that case only the two
            // loops run.
            _bleService?.StartScan();
            StartRecordingLoop();
            StartBackgroundSyncLoop();
            // Announces the active state to subscribers with a true payload.
            MessagingCenter.Send<BleScanForegroundService, bool>(this, "ServiceStatusChanged", true);
            // Sticky asks Android to recreate the service after it is killed. The intent may then
            // be null, which this method never reads.
            return StartCommandResult.Sticky;
        }

        private void StartRecordingLoop()
        {
            // Each pass checks this token, and the delay also observes it, so cancelling stops the
            // loop at its next wait.
            _recordingCts = new CancellationTokenSource();

            Task.Run(async () =>
            {
                while (!_recordingCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Παίρνουμε ένα στιγμιότυπο των τελευταίων δεδομένων που είδαμε από τις συσκευές
                        foreach (var log in _latestSensorValues.Values)
                        {
                            // Every device's latest reading is saved again on each pass, even if
                            // no new packet arrived. A silent device therefore keeps producing
                            // rows at its last value, up to three data points per device per pass.
                            await SaveToLocalDb(log);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // Ο προγραμματιστής "χτυπάει" στο διάστημα που ορίσατε στις ρυθμίσεις
                    await Task.Delay(TimeSpan.FromSeconds(_recordingIntervalSec), _recordingCts.Token);
                }
            }, _recordingCts.Token);
        }

        /// <summary>
        /// Returns a position quickly, or null. A cached fix younger than five minutes is reused;
        /// otherwise a fresh medium-accuracy fix is requested with a three-second limit. Any
        /// exception yields null.
        /// </summary>
        private async Task<Microsoft.Maui.Devices.Sensors.Location> GetFastLocationAsync()
        {
            try
            {
                // 1. Προσπάθεια για άμεση ανάκτηση τελευταίας γνωστής θέσης (μηδενική αναμονή)
                var lastLocation = await Geolocation.Default.GetLastKnownLocationAsync();
                if (lastLocation != null)
                {
                    // Ελέγχουμε αν η θέση είναι φρέσκια (πχ σε λιγότερα από 5 λεπτά)
                    var locationAge = DateTimeOffset.Now - lastLocation.Timestamp;
                    // Example: a fix taken 4 minutes ago is returned as is, while one taken 6
                    // minutes ago leads to the fresh request below.
                    if (locationAge.TotalMinutes < 5)
                    {
                        return lastLocation;
                    }
                }

                // 2. Αν δεν υπάρχει cached θέση, ζητάμε νέα με περιορισμένο Timeout
                var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(3));
                return await Geolocation.Default.GetLocationAsync(request);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private void StartBackgroundSyncLoop()
        {
            // Seconds between sync runs, default 500. A stored value of zero or less falls back to
            // 90.
            int intervalSec = Preferences.Default.Get<int>("ApiSyncInterval", 500);
            if (intervalSec <= 0) intervalSec = 90;

            _syncCts = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!_syncCts.Token.IsCancellationRequested)
                {
                    // A new partial wake lock is created each pass and acquired with a 30-second
                    // timeout, so it expires by itself. A sync that runs longer than that
                    // continues without it.
                    PowerManager pm = (PowerManager)GetSystemService(Context.PowerService);
                    var wakeLock = pm?.NewWakeLock(WakeLockFlags.Partial, "Solvotor:SyncWakeLock");

                    try
                    {
                        wakeLock?.Acquire(30000);

                        if (_syncService != null)
                        {
                            await _syncService.PerformSyncAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex) { }
                    finally
                    {
                        // Releases only if the lock is still held, because a timed lock may
                        // already have expired and releasing an unheld lock throws.
                        if (wakeLock?.IsHeld == true) wakeLock.Release();
                    }

                    try
                    {
                        // Cancelling during the wait ends the loop at once instead of waiting for
                        // the next loop check.
                        await Task.Delay(TimeSpan.FromSeconds(intervalSec), _syncCts.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }, _syncCts.Token);
        }

        public override void OnDestroy()
        {
            // Scanning stops first, so no new packets feed the dictionary.
            _bleService?.StopScan();
            // Cancelling only signals the loops; a database write or sync already under way
            // finishes before the loop exits.
            _syncCts?.Cancel();
            _recordingCts?.Cancel();


            if (_recordingWakeLock != null && _recordingWakeLock.IsHeld)
            {
                _recordingWakeLock.Release();
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Started-only service: binding is not offered, so no binder is returned.
        /// </summary>
        public override IBinder OnBind(Intent intent) => null;

        private void CreateNotificationChannel()
        {
            // Channels exist only from Android 8.0 (API 26). There the channel's low importance
            // governs the notification, and the builder's max priority applies only on older
            // versions.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(ChannelId, "Solvotor Service Channel", NotificationImportance.Low);
                var manager = (NotificationManager)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }
        }

        // Πλήρης και αυτόματη μαζική αποθήκευση στη SQLite
        private ConcurrentDictionary<string, SensorLog> _latestSensorValues = new ConcurrentDictionary<string, SensorLog>();

        /// <summary>
        /// Turns one reading into up to three data points that share the save time and are all
        /// marked unsent, then writes them as one batch while holding the shared semaphore.
        /// </summary>
        private async Task SaveToLocalDb(SensorLog log)
        {
            if (_dbService == null) return;

            await _dbSemaphore.WaitAsync();
            try
            {
                // The save call still receives an empty list when none of the three checks pass.
                var datapoints = new List<SensorDataPoint>();
                // One timestamp covers the whole batch so that a snapshot's points line up. It is
                // the save time, not the time the packet arrived.
                var currentTimestamp = DateTime.Now;

                // 1. Αποθήκευση Θερμοκρασίας (MeasurementTypeId = 1)
                if (!double.IsNaN(log.Temperature))
                {
                    // Only a NaN temperature is skipped; any other value, including 0, is stored
                    // with two decimals in the current culture, for example 21.456 becomes
                    // "21.46".
                    datapoints.Add(new SensorDataPoint
                    {
                        Mac = log.Mac,
                        MeasurementTypeId = 1,
                        Value = log.Temperature.ToString("F2"),
                        Battery = log.Battery,
                        Timestamp = currentTimestamp,
                        IsSent = false
                    });
                }

                // 2. Αποθήκευση Υγρασίας (MeasurementTypeId = 2)
                if (log.Moisture != 0 && !double.IsNaN(log.Moisture))
                {
                    // Unlike temperature, a moisture of exactly 0 is treated as absent. The value
                    // is rounded to a whole number, so 47.6 becomes "48".
                    datapoints.Add(new SensorDataPoint
                    {
                        Mac = log.Mac,
                        MeasurementTypeId = 2,
                        Value = log.Moisture.ToString("F0"),
                        Battery = log.Battery,
                        Timestamp = currentTimestamp,
                        IsSent = false
                    });
                }

                // 3. Αποθήκευση GPS Συντεταγμένων (MeasurementTypeId = 3)
                if (_isGpsEnabledByUser && log.Latitude != 0)
                {
                    // Only latitude is tested, so a reading with latitude 0 is not saved as a GPS
                    // point. The value joins both coordinates with a semicolon and no space, for
                    // example "37.983800;23.727500", unlike the "; " in CoordinatesDisplay.
                    datapoints.Add(new SensorDataPoint
                    {
                        Mac = log.Mac,
                        MeasurementTypeId = 3,
                        Value = $"{log.Latitude:F6};{log.Longitude:F6}",
                        Battery = log.Battery,
                        Timestamp = currentTimestamp,
                        IsSent = false
                    });
                }

                // Αποθήκευση ομαδικά (Batch Save) για να τρέξει σε milliseconds
                await _dbService.SaveDataPointsAsync(datapoints);
            }
            finally
            {
                // Released in finally so that a failed save does not block every later write.
                _dbSemaphore.Release();
            }


        }
    }
}
