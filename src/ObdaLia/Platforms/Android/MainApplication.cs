/*
 * Android application class that hands MAUI startup to MauiProgram.CreateMauiApp, plus a UTI
 * helper reporting whether build fingerprint, model, manufacturer, brand, device, product or
 * hardware strings match known emulator markers.
 */
using Android.App;
using Android.Runtime;
using Microsoft.Maui.Hosting;

namespace ObdaLia;

[Application]
public class MainApplication : MauiApplication
{
	/// <summary>
	/// The Android runtime needs this (IntPtr, JniHandleOwnership) constructor to create the
	/// managed object for the Java-side application.
	/// </summary>
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)
	{
	}

	protected override MauiApp CreateMauiApp()
	{
		return MauiProgram.CreateMauiApp();
    }
}
public static class UTI
    {
        public static bool CheckIfDeviceFake()
        {
            // Each check is negated and joined with &&, so false comes back only when no marker
            // matches; one match, such as Hardware containing "ranchu", yields true.
            if (!Android.OS.Build.Fingerprint.StartsWith("generic") &&
                    !Android.OS.Build.Fingerprint.StartsWith("unknown") &&
                    !Android.OS.Build.Model.Contains("google_sdk") &&
                    !Android.OS.Build.Model.Contains("Emulator") &&
                    !Android.OS.Build.Model.Contains("Android SDK built for x86") &&
                    !Android.OS.Build.Manufacturer.Contains("Genymotion") &&
                    !(Android.OS.Build.Brand.StartsWith("generic") && Android.OS.Build.Device.StartsWith("generic")) &&
                    !("google_sdk" == Android.OS.Build.Product) &&
                    !Android.OS.Build.Hardware.Contains("goldfish") &&
                    !Android.OS.Build.Hardware.Contains("ranchu") &&
                    !Android.OS.Build.Hardware.Contains("vbox86") &&
                    !Android.OS.Build.Hardware.Contains("nox") &&
                    !Android.OS.Build.Hardware.Contains("ttVM_x86") &&
                    !(Android.OS.Build.Hardware.Contains("intel")))
            {
            return false;
            }
            return true;
        }
    }
