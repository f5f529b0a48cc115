// Stand-in for .NET MAUI hosting and the Essentials device services (not the real ones): the members the app calls,
// answered by the stand-in phone (StandIn.Phone) and its device folder.
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using StandIn;

namespace Microsoft.Maui
{
    public readonly struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public interface IPlatformApplication
    {
        static IPlatformApplication Current { get; set; }
        IServiceProvider Services { get; }
    }

    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        public IServiceProvider Services { get; private set; }

        protected abstract Hosting.MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            base.OnCreate();
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            IPlatformApplication.Current = this;
            Services.GetRequiredService(mauiApp.ApplicationType);
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected internal override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            ApplicationModel.Platform.CurrentActivity = this;
            Phone.ShowMainPage();
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public static class ColorExtensions
    {
        public static Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
        {
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new Android.Graphics.Color(r, g, b, a);
        }
    }
}

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string alias = null);
    }

    public class MauiApp
    {
        internal MauiApp(IServiceProvider services, Type applicationType)
        {
            Services = services;
            ApplicationType = applicationType;
        }

        public IServiceProvider Services { get; }
        internal Type ApplicationType { get; }

        public static MauiAppBuilder CreateBuilder() => new MauiAppBuilder();
    }

    public class MauiAppBuilder : IFontCollection
    {
        private Type _applicationType;

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Microsoft.Maui.Controls.Application
        {
            _applicationType = typeof(TApp);
            Services.AddSingleton<TApp>();
            return this;
        }

        public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configureDelegate)
        {
            configureDelegate(this);
            return this;
        }

        /// <summary>
        /// This stub registers no fonts and ignores the file name and alias.
        /// </summary>
        public IFontCollection AddFont(string filename, string alias = null) => this;

        public MauiApp Build() => new MauiApp(Services.BuildServiceProvider(), _applicationType);
    }
}

namespace Microsoft.Maui.Accessibility
{
    public static class SemanticScreenReader
    {
        /// <summary>
        /// This stub does nothing, whereas MAUI passes the text to the platform screen reader.
        /// </summary>
        public static void Announce(string text) { }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static bool IsMainThread => Thread.CurrentThread == Phone.Ui.Thread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                Phone.Ui.Post(_ => action(), null);
        }
    }

    public interface IAppInfo
    {
        string VersionString { get; }
    }

    public static class AppInfo
    {
        private class Info : IAppInfo
        {
            public string VersionString => Phone.AppVersion;
        }

        public static IAppInfo Current { get; } = new Info();
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(string uri);
        Task<bool> OpenAsync(Uri uri);
    }

    public static class Launcher
    {
        private class Opener : ILauncher
        {
            public Task<bool> OpenAsync(string uri)
            {
                Phone.Say("OPEN " + uri);
                return Task.FromResult(true);
            }

            public Task<bool> OpenAsync(Uri uri) => OpenAsync(uri.OriginalString);
        }

        public static ILauncher Default { get; } = new Opener();
    }

    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; internal set; }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() =>
                Task.FromResult(Phone.PermissionsGranted ? PermissionStatus.Granted : PermissionStatus.Denied);

            /// <summary>
            /// This stub shows no prompt: a request only repeats the check, and one Phone flag
            /// answers for every permission.
            /// </summary>
            public virtual Task<PermissionStatus> RequestAsync() => CheckStatusAsync();
        }

        public abstract class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => [];

            // The Bluetooth permissions came with Android 12 (API 31): on an older phone they do not exist and are reported denied.
            private static readonly string[] _sinceAndroid12 = ["android.permission.BLUETOOTH_SCAN", "android.permission.BLUETOOTH_CONNECT", "android.permission.BLUETOOTH_ADVERTISE"];

            public override Task<PermissionStatus> CheckStatusAsync() =>
                Phone.SdkLevel < 31 && RequiredPermissions.Any(p => _sinceAndroid12.Contains(p.androidPermission))
                    ? Task.FromResult(PermissionStatus.Denied)
                    : base.CheckStatusAsync();
        }

        /// <summary>
        /// This stub declares no required permissions, so only the shared flag decides, unlike
        /// MAUI's Android location permission.
        /// </summary>
        public class LocationWhenInUse : BasePlatformPermission { }
        public class PostNotifications : BasePlatformPermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Phone.Folder, "data")).FullName;
    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);
        void Set<T>(string key, T value);
        void Set<T>(string key, T value, string sharedName);
        void Remove(string key);
        void Clear();
    }

    public static class Preferences
    {
        // Kept as text in a file of the app-data folder, as Android keeps its shared preferences.
        private class Store : IPreferences
        {
            private string File => Path.Combine(FileSystem.AppDataDirectory, "shared_prefs.json");

            private Dictionary<string, string> Load() =>
                System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : new();

            private void Save(Dictionary<string, string> values) => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values));

            public T Get<T>(string key, T defaultValue)
            {
                lock (this)
                {
                    if (!Load().TryGetValue(key, out var text)) return defaultValue;
                    try
                    {
                        object value = typeof(T) == typeof(string) ? text
                            : typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text))
                            : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                        return (T)value;
                    }
                    catch (FormatException)
                    {
                        return defaultValue;
                    }
                }
            }

            public void Set<T>(string key, T value) => Set(key, value, null);

            /// <summary>
            /// This stub ignores the shared name, so every key lands in one file, and it stores a
            /// value of any type as text, where MAUI keeps each shared name apart and throws
            /// NotSupportedException for an unsupported type.
            /// </summary>
            public void Set<T>(string key, T value, string sharedName)
            {
                lock (this)
                {
                    var values = Load();
                    if (value == null)
                        values.Remove(key);
                    else
                        values[key] = value is DateTime d ? d.ToBinary().ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
                    Save(values);
                }
            }

            public void Remove(string key)
            {
                lock (this)
                {
                    var values = Load();
                    values.Remove(key);
                    Save(values);
                }
            }

            public void Clear()
            {
                lock (this) Save(new());
            }
        }

        public static IPreferences Default { get; } = new Store();
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
        public NetworkAccess NetworkAccess { get; }
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    public static class Connectivity
    {
        internal class Network : IConnectivity
        {
            /// <summary>
            /// Only Internet or None is ever reported here, from one Phone flag.
            /// </summary>
            public NetworkAccess NetworkAccess => Phone.Online ? NetworkAccess.Internet : NetworkAccess.None;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
            internal void Raise() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess));
            internal void Reset() => ConnectivityChanged = null;
        }

        internal static Network Radio { get; } = new();
        public static IConnectivity Current => Radio;
    }
}

namespace Microsoft.Maui.Devices
{
    public interface IDeviceInfo
    {
        string Name { get; }
        Version Version { get; }
    }

    public static class DeviceInfo
    {
        private class Info : IDeviceInfo
        {
            public string Name => Android.OS.Build.Model;
            /// <summary>
            /// This stub fixes the version at 14.0, regardless of the SDK level that
            /// Build.VERSION.SdkInt reports; MAUI reports the device's OS version.
            /// </summary>
            public Version Version => new Version(14, 0);
        }

        public static IDeviceInfo Current { get; } = new Info();
        public static Version Version => Current.Version;
    }
}

namespace Microsoft.Maui.Devices.Sensors
{
    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { }
    }

    public class Location
    {
        public double Latitude { get; init; }
        public double Longitude { get; init; }
        public DateTimeOffset Timestamp { get; init; }
    }

    public interface IGeolocation
    {
        Task<Location> GetLastKnownLocationAsync();
        Task<Location> GetLocationAsync(GeolocationRequest request);
    }

    public static class Geolocation
    {
        // The phone's GPS fix is the line "<lat> <lon>" of location.txt in the device folder; without it there is none.
        private class Gps : IGeolocation
        {
            /// <summary>
            /// The last known location comes from a fresh read of the same file, so it equals what
            /// GetLocationAsync gives.
            /// </summary>
            public Task<Location> GetLastKnownLocationAsync() => GetLocationAsync(null);

            /// <summary>
            /// This stub ignores the request's accuracy and timeout, and Timestamp is always the
            /// moment of the call.
            /// </summary>
            public Task<Location> GetLocationAsync(GeolocationRequest request)
            {
                var file = Path.Combine(Phone.Folder, "location.txt");
                var parts = File.Exists(file) ? File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : [];
                if (parts.Length < 2) return Task.FromResult<Location>(null);
                return Task.FromResult(new Location
                {
                    Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                    Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture),
                    Timestamp = DateTimeOffset.Now
                });
            }
        }

        public static IGeolocation Default { get; } = new Gps();
    }
}
