// Stand-in for the Android platform (not the real one): the Android.*, AndroidX.* and Java.* members the app calls,
// doing what the stand-in phone (StandIn.Phone) does in their place.
using System.Reflection;
using StandIn;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.All)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// This stub writes to standard error and always returns 0, whereas Android's Log.e returns
        /// the number of bytes written.
        /// </summary>
        public static int Error(string tag, string msg)
        {
            Console.Error.WriteLine($"E/{tag}: {msg}");
            return 0;
        }
    }

    public class DisplayMetrics
    {
        /// <summary>
        /// Density is fixed at 2.75 in this stub; on Android it reflects the device's screen.
        /// </summary>
        public float Density { get; } = 2.75f;
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(byte R, byte G, byte B, byte A);

    public class Insets
    {
        public int Left { get; init; }
        public int Top { get; init; }
        public int Right { get; init; }
        public int Bottom { get; init; }
    }
}

namespace Android.Views
{
    public class Window
    {
        public View DecorView { get; } = new View();
        public void SetStatusBarColor(Android.Graphics.Color color) { }
    }

    public class View
    {
        public WindowInsets RootWindowInsets { get; } = new WindowInsets();
    }

    public class WindowInsets
    {
        // A phone of 2.75 density: a 24 dp status bar and a 48 dp navigation bar.
        public Android.Graphics.Insets GetInsets(int typeMask) => new() { Top = 66, Bottom = 132 };

        public static class Type
        {
            public static int SystemBars() => 7;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;
        private Uri(string text) { _text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";

        public static class Secure
        {
            public const string AndroidId = "android_id";
            /// <summary>
            /// In this stub any name other than the Android ID gives null, while Android looks up
            /// whichever secure setting is named.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? Phone.AndroidId : null;
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast
    {
        private string _text;
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast { _text = text };
        public void Show() => Phone.Say("TOAST " + _text);
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { M = 23, O = 26, S = 31, UpsideDownCake = 34 }

    public static class Build
    {
        public static string Fingerprint => Phone.Emulator ? "generic/sdk_gphone64_x86_64/emu64x:14/UE1A/1:userdebug/dev-keys" : "standin/obdalia_phone/phone:14/UP1A/1:user/release-keys";
        public static string Model => Phone.Emulator ? "sdk_gphone64_x86_64" : "Stand-in Phone";
        public static string Manufacturer => Phone.Emulator ? "Google" : "StandIn";
        public static string Brand => Phone.Emulator ? "google" : "standin";
        public static string Device => Phone.Emulator ? "emu64x" : "phone";
        public static string Product => Phone.Emulator ? "sdk_gphone64_x86_64" : "obdalia_phone";
        public static string Hardware => Phone.Emulator ? "ranchu" : "qcom";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.SdkLevel;
        }
    }

    public class Bundle { }

    public interface IBinder { }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Phone.Folder, type));
    }

    public class ParcelUuid
    {
        private readonly string _uuid;
        /// <summary>
        /// This stub accepts any string and only lower-cases it, whereas Android's FromString
        /// throws IllegalArgumentException for a malformed UUID.
        /// </summary>
        private ParcelUuid(string uuid) { _uuid = uuid.ToLowerInvariant(); }
        public static ParcelUuid FromString(string uuid) => new ParcelUuid(uuid);
        public override bool Equals(object obj) => obj is ParcelUuid other && other._uuid == _uuid;
        public override int GetHashCode() => _uuid.GetHashCode();
        public override string ToString() => _uuid;
    }

    public enum WakeLockFlags { Partial = 1 }

    public class PowerManager
    {
        public bool IsIgnoringBatteryOptimizations(string packageName) => Phone.BatteryOptimizationIgnored;
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock();

        /// <summary>
        /// This stub's lock is not reference-counted: one Release clears any number of Acquire
        /// calls and releasing an unheld lock does nothing, whereas Android's default lock needs
        /// one Release per Acquire and throws when under-locked.
        /// </summary>
        public class WakeLock
        {
            private long _heldUntil;
            public bool IsHeld => _heldUntil > System.Environment.TickCount64;
            public void Acquire() => _heldUntil = long.MaxValue;
            public void Acquire(long timeout) => _heldUntil = System.Environment.TickCount64 + timeout;
            public void Release() => _heldUntil = 0;
        }
    }

    public class Looper
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler
    {
        private readonly List<(Java.Lang.Runnable Runnable, Timer Timer)> _posted = new();

        /// <summary>
        /// The looper is ignored in this stub; posted runnables run through Phone.Ui.
        /// </summary>
        public Handler(Looper looper) { }

        public bool PostDelayed(Java.Lang.Runnable r, long delayMillis)
        {
            lock (_posted)
            {
                Timer timer = null;
                timer = new Timer(_ => Phone.Ui.Post(__ =>
                {
                    lock (_posted)
                    {
                        if (_posted.RemoveAll(p => p.Timer == timer) == 0) return;
                    }
                    r.Run();
                }, null));
                _posted.Add((r, timer));
                timer.Change(delayMillis, Timeout.Infinite);
            }
            return true;
        }

        public void RemoveCallbacks(Java.Lang.Runnable r)
        {
            lock (_posted)
            {
                foreach (var p in _posted.Where(p => p.Runnable == r)) p.Timer.Dispose();
                _posted.RemoveAll(p => p.Runnable == r);
            }
        }
    }
}

namespace Java.Lang
{
    public class Runnable
    {
        private readonly Action _action;
        public Runnable(Action handler) { _action = handler; }
        public void Run() => _action();
    }
}

namespace Java.IO
{
    public class File
    {
        private readonly string _path;
        public File(string path) { _path = path; }
        public string Name => System.IO.Path.GetFileName(_path);
        public bool IsDirectory => Directory.Exists(_path);
        public bool Exists() => Directory.Exists(_path) || System.IO.File.Exists(_path);
        /// <summary>
        /// This stub throws for a path that is not a directory, where Java's listFiles returns
        /// null.
        /// </summary>
        public File[] ListFiles() => Directory.GetFileSystemEntries(_path).Select(p => new File(p)).ToArray();

        /// <summary>
        /// This stub deletes only plain files and gives false for a directory, whereas Java's
        /// delete also removes an empty directory.
        /// </summary>
        public bool Delete()
        {
            if (!System.IO.File.Exists(_path)) return false;
            System.IO.File.Delete(_path);
            return true;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    [Flags]
    public enum ForegroundService { TypeConnectedDevice = 0x10, TypeLocation = 0x8 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo
    {
        public string VersionName { get; init; }
    }

    public class PackageManager
    {
        /// <summary>
        /// This stub ignores the package name and flags, so an unknown package still gets a result
        /// instead of Android's NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = Phone.AppVersion };
        public bool CanRequestPackageInstalls() => Phone.InstallAllowed;
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, SingleTop = 0x20000000, ClearTop = 0x4000000, GrantReadUriPermission = 1 }

    [Flags]
    public enum ReceiverFlags { Exported = 2 }

    public class ContentResolver { }

    public class ComponentName
    {
        public ComponentName(string pkg, string cls) { ClassName = cls; }
        public string ClassName { get; }
    }

    public class Intent
    {
        private readonly Dictionary<string, object> _extras = new();

        public const string ActionView = "android.intent.action.VIEW";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, System.Type type) { ComponentType = type; }

        public string Action { get; }
        public System.Type ComponentType { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }

        /// <summary>
        /// Android only records the component; this stub looks up, in the application context's
        /// assembly, the type whose Service attribute Name equals the class name, and leaves
        /// ComponentType null when none matches.
        /// </summary>
        public Intent SetComponent(ComponentName component)
        {
            ComponentType = Android.App.Application.Context.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<Android.App.ServiceAttribute>()?.Name == component.ClassName);
            return this;
        }

        public Intent PutExtra(string name, bool value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, long value) { _extras[name] = value; return this; }
        /// <summary>
        /// In this stub a value stored under the name as another type, such as a bool, makes the
        /// cast throw, whereas Android returns the default.
        /// </summary>
        public long GetLongExtra(string name, long defaultValue) => _extras.TryGetValue(name, out var v) ? (long)v : defaultValue;
        public Intent AddFlags(ActivityFlags flags) => this;
        public Intent SetFlags(ActivityFlags flags) => this;
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }

        public override string ToString() => string.Join(" ", new[] { Action ?? ComponentType?.Name, Data?.ToString(), Type }.Where(s => s != null));
    }

    public class IntentFilter
    {
        public IntentFilter(string action) { Action = action; }
        public string Action { get; }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public abstract class Context
    {
        public const string PowerService = "power";
        public const string BluetoothService = "bluetooth";
        public const string DownloadService = "download";
        public const string NotificationService = "notification";

        public string PackageName => "com.company.obdalia";
        public Context ApplicationContext => Android.App.Application.Context;
        public Android.Content.PM.PackageManager PackageManager { get; } = new();
        public ContentResolver ContentResolver { get; } = new();
        public Android.Content.Res.Resources Resources { get; } = new();

        public object GetSystemService(string name) => name switch
        {
            PowerService => new Android.OS.PowerManager(),
            BluetoothService => new Android.Bluetooth.BluetoothManager(),
            DownloadService => new Android.App.DownloadManager(),
            NotificationService => new Android.App.NotificationManager(),
            _ => null
        };

        public void StartActivity(Intent intent) => Phone.Say("ACTIVITY " + intent);
        public ComponentName StartService(Intent service) => Phone.StartService(service);
        public ComponentName StartForegroundService(Intent service) => Phone.StartService(service);
        public bool StopService(Intent name) => Phone.StopService(name);

        /// <summary>
        /// This stub ignores the flags and always returns null, while Android returns the matching
        /// sticky broadcast, if there is one.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags)
        {
            lock (Phone.Receivers) Phone.Receivers.Add((receiver, filter, this));
            return null;
        }

        /// <summary>
        /// This stub silently ignores a receiver that is not registered; Android throws
        /// IllegalArgumentException.
        /// </summary>
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Phone.Receivers) Phone.Receivers.RemoveAll(r => r.Receiver == receiver);
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public Android.Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; internal set; }

        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

        public virtual void OnCreate() { Context = this; }
    }

    public class Activity : Android.Content.Context
    {
        public Android.Views.Window Window { get; } = new();
        public bool IsFinishing { get; internal set; }

        protected internal virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Android.Content.Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Android.Content.Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public abstract Android.OS.IBinder OnBind(Android.Content.Intent intent);
        public void StartForeground(int id, Notification notification) => Phone.Say($"NOTIFICATION {notification.Title}: {notification.Text}");
    }

    public class Notification
    {
        public string Title { get; init; }
        public string Text { get; init; }
    }

    public enum NotificationImportance { Low = 2 }
    public enum NotificationPriority { Max = 2 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public class NotificationManager
    {
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    public class PendingIntent
    {
        public static PendingIntent GetActivity(Android.Content.Context context, int requestCode, Android.Content.Intent intent, PendingIntentFlags flags) => new();
    }

    public class DialogClickEventArgs : EventArgs { }

    public class AlertDialog
    {
        public class Builder
        {
            private string _title, _message, _positive, _negative;
            private EventHandler<DialogClickEventArgs> _onPositive, _onNegative;

            public Builder(Android.Content.Context context) { }
            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetMessage(string message) { _message = message; return this; }
            public Builder SetCancelable(bool cancelable) => this;
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _positive = text; _onPositive = handler; return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _negative = text; _onNegative = handler; return this; }

            /// <summary>
            /// In this stub Show blocks on Phone.Ask and runs the chosen button's handler before
            /// returning, whereas Android's Show returns at once and the handlers run later, on a
            /// tap.
            /// </summary>
            public AlertDialog Show()
            {
                var dialog = new AlertDialog();
                if (Phone.Ask($"DIALOG {_title}: {_message}", _positive, _negative))
                    _onPositive?.Invoke(dialog, new DialogClickEventArgs());
                else
                    _onNegative?.Invoke(dialog, new DialogClickEventArgs());
                return dialog;
            }
        }
    }

    public enum DownloadVisibility { VisibleNotifyCompleted = 1 }

    public class DownloadManager
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";

        public long Enqueue(Request request) => Phone.Download(request.Url.ToString(), request.Title, Path.Combine(Phone.Folder, request.Directory, request.FileName));

        public Android.Net.Uri GetUriForDownloadedFile(long id) =>
            Phone.Downloads.TryGetValue(id, out var file) && File.Exists(file) ? Android.Net.Uri.Parse("content://downloads/all_downloads/" + id) : null;

        public class Request
        {
            public Request(Android.Net.Uri uri) { Url = uri; }
            public Android.Net.Uri Url { get; }
            public string Title { get; private set; }
            public string Directory { get; private set; }
            public string FileName { get; private set; }
            public Request SetTitle(string title) { Title = title; return this; }
            public Request SetDescription(string description) => this;
            public Request SetMimeType(string mimeType) => this;
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { Directory = dirType; FileName = subPath; return this; }
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothManager
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    public class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public static BluetoothAdapter DefaultAdapter { get; } = new();
        public bool IsEnabled => Phone.BluetoothOn;
        public Android.Bluetooth.LE.BluetoothLeScanner BluetoothLeScanner { get; } = new();
    }

    public class BluetoothDevice
    {
        public string Address { get; init; }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode { LowLatency = 2 }
    public enum ScanCallbackType { AllMatches = 1 }
    public enum BluetoothScanMatchMode { Aggressive = 1 }
    public enum ScanFailure { InternalError = 3 }

    public class ScanFilter { }

    public class ScanSettings
    {
        public class Builder
        {
            public Builder SetScanMode(ScanMode scanMode) => this;
            public Builder SetCallbackType(ScanCallbackType callbackType) => this;
            public Builder SetMatchMode(BluetoothScanMatchMode matchMode) => this;
            public ScanSettings Build() => new();
        }
    }

    public class ScanRecord
    {
        public string DeviceName { get; init; }
        public IDictionary<Android.OS.ParcelUuid, byte[]> ServiceData { get; init; }
        /// <summary>
        /// With ServiceData unset this stub throws NullReferenceException, while Android's
        /// getServiceData returns null.
        /// </summary>
        public byte[] GetServiceData(Android.OS.ParcelUuid serviceDataUuid) => ServiceData.TryGetValue(serviceDataUuid, out var data) ? data : null;
    }

    public class ScanResult
    {
        public BluetoothDevice Device { get; init; }
        public ScanRecord ScanRecord { get; init; }
    }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnBatchScanResults(IList<ScanResult> results) { }
        public virtual void OnScanFailed(ScanFailure errorCode) { }
    }

    public class BluetoothLeScanner
    {
        /// <summary>
        /// This stub ignores the filters and settings.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (Phone.Scans) Phone.Scans.Add(callback);
        }

        public void StopScan(ScanCallback callback)
        {
            lock (Phone.Scans) Phone.Scans.Remove(callback);
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public const int ForegroundServiceImmediate = 1;

        public class Builder
        {
            private string _title, _text;
            public Builder(Android.Content.Context context, string channelId) { }
            public Builder SetContentTitle(string title) { _title = title; return this; }
            public Builder SetContentText(string text) { _text = text; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(Android.App.PendingIntent intent) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetPriority(int pri) => this;
            public Builder SetForegroundServiceBehavior(int behavior) => this;
            public Android.App.Notification Build() => new() { Title = _title, Text = _text };
        }
    }

    /// <summary>
    /// This stub shows no dialog: each result comes from CheckSelfPermission, which ignores the
    /// permission name, so all permissions are granted or denied together.
    /// </summary>
    public static class ActivityCompat
    {
        // The user answers on the UI thread, after the request has returned.
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            Phone.Ui.Post(_ => activity.OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(p => AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, p)).ToArray()), null);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission) =>
            Phone.PermissionsGranted ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
    }
}
