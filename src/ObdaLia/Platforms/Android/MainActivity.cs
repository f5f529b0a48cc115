/*
 * Android launcher activity: on create it colors the status bar with Globals.PColorGreen, on
 * resume it starts an update download saved under PendingUpdateUrl, and it passes permission
 * results for request code 1001 to BlePermissionsHelper.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui.Storage;
using ObdaLia.Platforms.Android;
using ObdaLia.Platforms.Android.Permissions;
using Microsoft.Maui.Platform;

namespace ObdaLia;

[Activity(
	Name = "com.company.obdalia.MainActivity",
	Theme = "@style/Maui.SplashTheme",
	MainLauncher = true,
	ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
	protected override void OnCreate(Bundle? savedInstanceState)
	{
		base.OnCreate(savedInstanceState);
		var systemBarColor = Globals.PColorGreen.ToPlatform();
		this.Window.SetStatusBarColor(systemBarColor);
	}
	protected override void OnResume()
	{
		base.OnResume();
		string pendingUrl = Preferences.Default.Get("PendingUpdateUrl", string.Empty);
		if (!string.IsNullOrEmpty(pendingUrl))
		{
			// Below Android 8.0 (O) there is no per-app install permission, so the download
			// proceeds; otherwise the URL stays saved and is retried on a later resume.
			if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O || PackageManager!.CanRequestPackageInstalls())
			{
				// The key is removed before downloading so a later resume cannot start the same
				// download again.
				Preferences.Default.Remove("PendingUpdateUrl");
				UpdateChecker.ExecuteDownload(this, pendingUrl);
			}
		}
	}
	public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
	{
		base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		if (requestCode == 1001)
		{
			BlePermissionsHelper.OnPermissionsAnswered();
		}
	}
}
