/*
 * Wraps the Android BLE scanner. StartScan runs an unfiltered low-latency scan while holding a
 * partial wake lock, and a callback object turns advertisements into SensorLog readings that this
 * class forwards through its own event and through MessagingCenter. Every 15 minutes a handler on
 * the main thread stops and restarts the scan. The time of the last packet feeds a watchdog check
 * inside that timer. StopScan removes the timer, stops the scan and releases the lock.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using ObdaLia.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;

namespace ObdaLia.Platforms.Android.Bluetooth
{
    public class BleScanService
    {
        /// <summary>
        /// Both the adapter and the scanner may be null on a device without Bluetooth, in which
        /// case StartScan returns without scanning.
        /// </summary>
        private readonly BluetoothAdapter _bluetoothAdapter;
        private readonly BluetoothLeScanner _scanner;
        /// <summary>
        /// One callback instance is reused for every start and stop, because Android matches
        /// StopScan to the callback that was passed to StartScan.
        /// </summary>
        private readonly BleCallback _callback;
        private bool _isScanning;
        private PowerManager.WakeLock _wakeLock;
        private Handler _scanRestartHandler;
        private Java.Lang.Runnable _scanRestartRunnable;
        public event Action<SensorLog> OnSensorDetected;
        /// <summary>
        /// Updated on each packet and read by the restart timer to measure silence.
        /// </summary>
        private DateTime _lastPacketTime = DateTime.Now;
        private readonly TimeSpan _watchdogInterval = TimeSpan.FromMinutes(10);
        

        public BleScanService(global::Android.Content.Context context)
        {
            var bluetoothManager = (BluetoothManager)context.GetSystemService(Context.BluetoothService);
            _bluetoothAdapter = bluetoothManager?.Adapter;
            _scanner = _bluetoothAdapter?.BluetoothLeScanner;
            _callback = new BleCallback();

            // Each reading goes both to direct event subscribers and to MessagingCenter under
            // "NewBleData". Exceptions from subscribers are swallowed so that they do not
            // propagate into the scan callback.
            _callback.OnSensorDetected += (log) =>
            {
                try
                {
                    _lastPacketTime = DateTime.Now;
                    OnSensorDetected?.Invoke(log);
                    MessagingCenter.Send<object, SensorLog>(this, "NewBleData", log);
                }
                catch (Exception ex) { 
                }
            };

            PowerManager pm = (PowerManager)context.GetSystemService(Context.PowerService);
            _wakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "Solvotor:BleScanWakeLock");
        }

        /// <summary>
        /// Uses the default adapter, not the one captured in the constructor. When Bluetooth is off
        /// it opens the system enable prompt and returns false without waiting, so the result
        /// reflects the state before the user answers.
        /// </summary>
        public bool EnsureBluetoothEnabled()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter == null) return false;

            if (!adapter.IsEnabled)
            {
                global::Android.Content.Intent enableIntent = new global::Android.Content.Intent(BluetoothAdapter.ActionRequestEnable);
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.StartActivity(enableIntent);
                return false;
            }
            return true;
        }

        public void StartScan()
        {
            // A repeated call while scanning does nothing, so the wake lock and timer are set up
            // only once per scan.
            if (_isScanning) return;
            if (_scanner == null || _bluetoothAdapter == null || !_bluetoothAdapter.IsEnabled)
            {
                return;
            }
            try
            {
                var scanSettingsBuilder = new ScanSettings.Builder()
                    .SetScanMode(global::Android.Bluetooth.LE.ScanMode.LowLatency)
                    .SetCallbackType(ScanCallbackType.AllMatches);

                // Aggressive match mode exists from Android 6.0 (API 23), so it is applied only
                // there.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    scanSettingsBuilder.SetMatchMode(BluetoothScanMatchMode.Aggressive);
                }

                var scanSettings = scanSettingsBuilder.Build();

                // Null filters let every nearby advertisement reach the callback; no filtering
                // happens at scan level.
                IList<ScanFilter> filters = null;

                if (_wakeLock != null && !_wakeLock.IsHeld)
                {
                    _wakeLock.Acquire();
                }

                _scanner.StartScan(filters, scanSettings, _callback);
                _isScanning = true;
                // The restart timer starts only once the scan is running.
                StartScanRestartLoop();
            }
            catch (Exception ex)
            {
                // Any failure rolls back through StopScan, which also releases the wake lock and
                // clears the scanning flag.
                StopScan();
            }
        }

        private void StartScanRestartLoop()
        {
            // Restart scan κάθε 15 λεπτά για να αποφύγει το ανώτατο χρόνο απόκρισης του Android BLE scanning.
            _scanRestartHandler = new Handler(global::Android.OS.Looper.MainLooper);
            // Both branches restart the scan; after more than 10 minutes without packets, the
            // silence timer is also reset. The runnable reposts itself, so it repeats until
            // StopScan removes it.
            _scanRestartRunnable = new Java.Lang.Runnable(() =>
            {
                try
                {
                    if (!_isScanning) return;

                    // Ελέγξε αν πέρασαν 10+ λεπτά χωρίς να λάβουμε δεδομένα
                    var timeSinceLastPacket = DateTime.Now - _lastPacketTime;

                    if (timeSinceLastPacket > _watchdogInterval)
                    {
                        RestartScan();
                        _lastPacketTime = DateTime.Now;  // Reset watchdog
                    }
                    else
                    {
                        // Κανονική restart ανά 15 λεπτά
                        RestartScan();
                    }
                }
                catch (Exception ex) { }

                // Επαναϋπολόγισε το επόμενο restart
                _scanRestartHandler?.PostDelayed(_scanRestartRunnable, 15 * 60 * 1000);
            });

            // 15 * 60 * 1000 ms is 900,000 ms, or 15 minutes.
            _scanRestartHandler.PostDelayed(_scanRestartRunnable, 15 * 60 * 1000);
        }

        /// <summary>
        /// The restarted scan sets only low-latency mode, without the callback type and aggressive
        /// match mode used in StartScan.
        /// </summary>
        private void RestartScan()
        {
            try
            {
                _scanner?.StopScan(_callback);
                    var scanSettings = new ScanSettings.Builder()
                                .SetScanMode(global::Android.Bluetooth.LE.ScanMode.LowLatency)
                                .Build();


                _scanner?.StartScan(null, scanSettings, _callback);
            }
            catch (Exception ex)
            {
                StopScan();
            }
        }

        public void StopScan()
        {
            try
            {
                // Stopping is attempted even when no scan is running, and errors are ignored so
                // that the cleanup below still runs.
                _scanner?.StopScan(_callback);
            }
            catch (Exception ex) { 
            }
            // Removing the pending restart stops the runnable from reposting itself.
            _scanRestartHandler?.RemoveCallbacks(_scanRestartRunnable);

            if (_wakeLock != null && _wakeLock.IsHeld)
            {
                _wakeLock.Release();
            }
            _isScanning = false;
        }
        public bool IsScanning => _isScanning;
    }
}
