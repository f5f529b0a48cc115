/*
 * Holds app-wide static settings, colours and lookup helpers. Device details come from a JSON list
 * cached in preferences under LocalDevicesKey and are looked up by MAC, while the footer page
 * setter raises OnFooterPageChanged so listeners can refresh.
 */
using Android.Provider;
using System.ComponentModel;
using Solvotor.Core.Models;

using System.Text.Json;

namespace ObdaLia;

public static class Globals
{
    public static string LocalDevicesKey = "cached_devices_json";

    public static Color PColorGreen { get; } = Color.FromArgb("#408080");

    public static Color PColorOrange { get; } = Color.FromArgb("#FF8000");

    public static Color PColorBackgnd { get; } = Color.FromArgb("#F8F9FA");

    public static string BaseUrl = "https://api.sensorhub.example/";
    public static string LiveViewUrl = "https://portal.sensorhub.example/status.aspx?TransID=@custid&uID=@uid";

    private static string activeFooterPage = "Sensors";
    /// <summary>
    /// Every assignment raises the event, even when the new value equals the old one.
    /// </summary>
    public static string ActiveFooterPage
    {
        get => activeFooterPage;
        set
        {
            activeFooterPage = value;
            OnFooterPageChanged?.Invoke();
        }
    }
    public static event Action OnFooterPageChanged;
    public static DeviceInfoDto GetDeviceByMac(string mac)
    {
        if (string.IsNullOrEmpty(mac)) return null;

        string json = Preferences.Default.Get(LocalDevicesKey, string.Empty);
        if (string.IsNullOrEmpty(json)) return null;

        // Matching ignores case, so "AA:BB" and "aa:bb" find the same entry; any exception while
        // parsing or matching yields null, the same as having no cache.
        try
        {
            var allDevices = JsonSerializer.Deserialize<List<DeviceInfoDto>>(json);
            return allDevices?.FirstOrDefault(d => d.Mac.Equals(mac, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }
    public static string GetDeviceNameByMac(string mac)
    {
        var device = GetDeviceByMac(mac);
        // Αν το βρει επιστρέφει την περιγραφή, αλλιώς την ίδια την MAC
        return device != null ? device.Description : mac;
    }

    /// <summary>
    /// Reads the ANDROID_ID secure setting through the application context's content resolver; App
    /// compares this value with the stored DeviceID preference.
    /// </summary>
    public static string GetAndroidUniqueId()
    {
        return Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
    }


}
