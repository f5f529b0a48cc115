/*
 * Asks for the runtime permissions that BLE scanning needs and reports whether all of them were
 * granted. From API 31 it checks scan, connect and fine location directly. If any is missing, it
 * requests all three at once, waits on a TaskCompletionSource until OnPermissionsAnswered is
 * called, and then checks again. Lower API levels go through the MAUI location permission instead.
 */
using Android;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;
#pragma warning disable CA1416
namespace ObdaLia.Platforms.Android.Permissions;

public static class BlePermissionsHelper
{
    /// <summary>
    /// Replaced on each request and holds the pending wait that OnPermissionsAnswered completes. A
    /// call with no pending request does nothing, and TrySetResult ignores repeated calls.
    /// </summary>
    private static TaskCompletionSource<bool>? _answered;

    // Από το MainActivity.OnRequestPermissionsResult, όταν ο χρήστης απαντήσει στο παράθυρο αδειών
    public static void OnPermissionsAnswered() => _answered?.TrySetResult(true);

    public static async Task<bool> RequestBlePermissionsAsync()
    {
        // BluetoothScan and BluetoothConnect are runtime permissions only from API 31, so only
        // those versions check them.
        if (OperatingSystem.IsAndroidVersionAtLeast(31))
        {
            bool scanGranted =
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                    global::Android.App.Application.Context,
                    Manifest.Permission.BluetoothScan)
                == global::Android.Content.PM.Permission.Granted;

            bool connectGranted =
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                    global::Android.App.Application.Context,
                    Manifest.Permission.BluetoothConnect)
                == global::Android.Content.PM.Permission.Granted;

            bool locationGranted =
                AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                    global::Android.App.Application.Context,
                    Manifest.Permission.AccessFineLocation)
                == global::Android.Content.PM.Permission.Granted;
            if(scanGranted && connectGranted && locationGranted)
            {
                return true;
            }
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            _answered = new TaskCompletionSource<bool>();

            // 1001 is the request code the activity receives with the answer. The call returns at
            // once, and the user's choice arrives later through the activity.
            ActivityCompat.RequestPermissions(
                    activity,
                    new string[]
                    {
                    Manifest.Permission.BluetoothScan,
                    Manifest.Permission.BluetoothConnect,
                    Manifest.Permission.AccessFineLocation
                    },
                    1001);
            // Waits with no timeout until the answer callback runs. The true it carries is not
            // used, because the result comes from the checks below, so a denied permission still
            // returns false.
            await _answered.Task;

            return
                 AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                     global::Android.App.Application.Context,
                     Manifest.Permission.BluetoothScan)
                 == global::Android.Content.PM.Permission.Granted
                 &&
                 AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                     global::Android.App.Application.Context,
                     Manifest.Permission.BluetoothConnect)
                 == global::Android.Content.PM.Permission.Granted
                 &&
                  AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                      global::Android.App.Application.Context,
                      Manifest.Permission.AccessFineLocation)
                 == global::Android.Content.PM.Permission.Granted; ;
        }

        // Below API 31 only location is checked, and it is requested through MAUI if needed.
        var status = await Microsoft.Maui.ApplicationModel.Permissions
                .CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();

        if (status != PermissionStatus.Granted)
        {
            status =
                await Microsoft.Maui.ApplicationModel.Permissions
                .RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();
        }

        return status == PermissionStatus.Granted;
    }
}
