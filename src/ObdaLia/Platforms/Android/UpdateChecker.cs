/*
 * Checks a server endpoint for a newer Android build and, if one exists, offers to download and
 * install the APK. CheckForUpdateAsync fetches the version, URL and mandatory flag, compares them
 * with the installed version name, confirms the file with a HEAD request, and shows a dialog on
 * the main thread. Accepting calls StartDownload. From Oreo, StartDownload first sends the user to
 * the install-unknown-apps setting when it is off, saving the URL in Preferences. ExecuteDownload
 * deletes older update files, queues the APK in DownloadManager, and registers a one-shot receiver
 * that opens the installer when that download completes.
 */
using System.Net.Http.Json;
namespace ObdaLia.Platforms.Android
{
    internal class Class1
    {
    }
    public static class UpdateChecker
    {
        // Κλειδί για να θυμόμαστε το URL αν γυρίσουμε από τις Ρυθμίσεις
        private const string PendingUrlKey = "PendingUpdateUrl";

        /// <summary>
        /// Built by plain string concatenation, so Globals.BaseUrl must end with a slash for the
        /// path to join correctly.
        /// </summary>
        private static string ApiUrl => Globals.BaseUrl + "api/Account/androidversion";
        public static async Task CheckForUpdateAsync(global::Android.Content.Context context)
        {
           
            try
            {
                using var client = new HttpClient();
                // Deserialization uses the web defaults of System.Net.Http.Json, so property names
                // match case-insensitively. Network, HTTP status and JSON errors all fall through
                // to the catch below, which only logs.
                var update = await client.GetFromJsonAsync<UpdateResponse>(ApiUrl);
                if (update == null) return;
                // Παίρνουμε την τρέχουσα έκδοση της εφαρμογής με τον τρόπο του Android
                string? currentVersion = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;

                // An installed package with no version name ends the check quietly.
                if (string.IsNullOrEmpty(currentVersion)) return;

                // Σύγκριση εκδόσεων
                if (Version.Parse(update.Version) > Version.Parse(currentVersion))
                {
                    // Reached only when the server version is higher. Version.Parse compares each
                    // component numerically, so 1.10 beats 1.9, and a string it cannot parse
                    // throws into the catch. The HEAD check suppresses the prompt when the URL
                    // does not answer with success.
                    var exists = await RemoteFileExists(update.Url);
                    if (!exists)
                    {
                        return;
                    }
                    // Ενημέρωση UI από το Main Thread
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The dialog needs an Activity that is still alive. Any other context, or
                        // an activity that is finishing, means no prompt is shown.
                        if (context is global::Android.App.Activity activity && !activity.IsFinishing)
                        {
                            var builder = new global::Android.App.AlertDialog.Builder(activity);
                            builder.SetTitle("Νέα έκδοση διαθέσιμη");
                            builder.SetMessage($"Υπάρχει νέα έκδοση ({update.Version}). Θέλετε να την κατεβάσετε;");
                            // A mandatory update cannot be dismissed with back or an outside tap,
                            // and it gets no negative button.
                            builder.SetCancelable(!update.Mandatory);

                            builder.SetPositiveButton("Ναι", (sender, args) => StartDownload(activity, update.Url));

                            if (!update.Mandatory)
                            {
                                builder.SetNegativeButton("Όχι", (sender, args) => { });
                            }

                            builder.Show();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                global::Android.Util.Log.Error("UpdateChecker", "Update check failed: " + ex.Message);
            }
        }
        private static void StartDownload(global::Android.Content.Context context, string apkUrl)
        {
            // From Oreo the app needs the per-app install-unknown-sources permission to hand an
            // APK to the package installer.
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                if (!context.PackageManager.CanRequestPackageInstalls())
                {
                    // 1. Αποθηκεύουμε το URL προτού ανοίξουμε τις Ρυθμίσεις
                    Microsoft.Maui.Storage.Preferences.Default.Set(PendingUrlKey, apkUrl);

                    // 2. Ανοίγουμε τις Ρυθμίσεις για να πατήσει ο χρήστης το switch
                    var intent = new global::Android.Content.Intent(global::Android.Provider.Settings.ActionManageUnknownAppSources);
                    // The package: URI opens this app's own entry on the settings screen. NewTask
                    // lets the activity start from a context that is not an activity.
                    intent.SetData(global::Android.Net.Uri.Parse("package:" + context.PackageName));
                    intent.SetFlags(global::Android.Content.ActivityFlags.NewTask);
                    context.StartActivity(intent);

                    // Μήνυμα για να ξέρει ο χρήστης τι πρέπει να κάνει
                    global::Android.Widget.Toast.MakeText(context, "Ενεργοποιήστε την εγκατάσταση και επιστρέψτε στην εφαρμογή.", global::Android.Widget.ToastLength.Long).Show();
                    // The download does not start here. The URL stays under PendingUrlKey, and
                    // ExecuteDownload is public so that it can be called with that URL later.
                    return; // Σταματάμε εδώ
                }
            }

            // Αν έχει ήδη άδεια, ξεκινάμε το download κανονικά
            ExecuteDownload(context, apkUrl);
        }

        /// <summary>
        /// Εκτελεί την πραγματική λήψη μέσω DownloadManager.
        /// </summary>
        public static void ExecuteDownload(global::Android.Content.Context context, string apkUrl)
        {
            try
            {
                // 1. Μοναδικό όνομα για να ΜΗΝ γίνει overwrite το παλιό
                string fileName = $"estia_update_{DateTime.Now.Ticks}.apk";

                // 2. Καθαρισμός παλιών αρχείων
                var downloadDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads);
                // Old files with the same prefix and .apk ending are removed before the new
                // request is queued. The tick-based name just built is therefore never among them.
                if (downloadDir.Exists() && downloadDir.IsDirectory)
                {
                    foreach (var file in downloadDir.ListFiles())
                    {
                        if (file.Name.StartsWith("estia_update") && file.Name.EndsWith(".apk"))
                        {
                            file.Delete();
                        }
                    }
                }

                // 3. Ορισμός λήψης
                var request = new global::Android.App.DownloadManager.Request(global::Android.Net.Uri.Parse(apkUrl))
                    .SetTitle("Estia New Version")
                    .SetDescription("Downloading update...")
                    .SetMimeType("application/vnd.android.package-archive")
                    .SetNotificationVisibility(global::Android.App.DownloadVisibility.VisibleNotifyCompleted)
                    .SetDestinationInExternalPublicDir(global::Android.OS.Environment.DirectoryDownloads, fileName);

                // The system downloader runs the request outside the app and shows a notification
                // when it completes.
                var downloadManager = (global::Android.App.DownloadManager)context.GetSystemService(global::Android.Content.Context.DownloadService);
                long downloadId = downloadManager.Enqueue(request);

                global::Android.Widget.Toast.MakeText(context, "Η λήψη ξεκίνησε...", global::Android.Widget.ToastLength.Short).Show();

                // 4. Receiver
                BroadcastReceiverInline receiver = null;
                receiver = new BroadcastReceiverInline((ctx, intent) => {
                    // DownloadComplete is broadcast for every download, so other IDs are ignored
                    // and the receiver stays registered for the one it tracks.
                    long id = intent.GetLongExtra(global::Android.App.DownloadManager.ExtraDownloadId, -1);
                    if (id != downloadId) return;

                    // This is null when the download did not succeed. In that case no installer
                    // opens, but the receiver is still removed below.
                    var contentUri = downloadManager.GetUriForDownloadedFile(downloadId);
                    if (contentUri != null)
                    {
                        var installIntent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionView);
                        installIntent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                        // GrantReadUriPermission lets the installer read the content URI owned by
                        // the download provider.
                        installIntent.SetFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission | global::Android.Content.ActivityFlags.NewTask);

                        try
                        {
                            ctx.StartActivity(installIntent);
                        }
                        catch (Exception ex)
                        {
                            global::Android.Widget.Toast.MakeText(ctx, "Αποτυχία εγκατάστασης. Βεβαιωθείτε ότι η έκδοση είναι νεότερη.", global::Android.Widget.ToastLength.Long).Show();
                            System.Diagnostics.Debug.WriteLine($"Install error: {ex.Message}");
                        }
                    }
                    // The receiver reaches itself through the variable declared as null above, so
                    // it can unregister after handling its one completion. Errors from
                    // unregistering are swallowed.
                    try { ctx.UnregisterReceiver(receiver); } catch { }
                });

                // Registered on the application context so that it outlives the calling activity.
                // From UpsideDownCake a context-registered receiver must state whether it is
                // exported, and Exported lets the system download broadcast reach it.
                context.ApplicationContext.RegisterReceiver(receiver,
                    new global::Android.Content.IntentFilter(global::Android.App.DownloadManager.ActionDownloadComplete),
                    global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.UpsideDownCake
                    ? global::Android.Content.ReceiverFlags.Exported
                    : default(global::Android.Content.ReceiverFlags));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Download error: {ex.Message}");
                global::Android.Widget.Toast.MakeText(context, "Αποτυχία λήψης της ενημέρωσης.", global::Android.Widget.ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// The shape of the JSON returned by the version endpoint.
        /// </summary>
        private class UpdateResponse
        {
            public string Version { get; set; }
            public string Url { get; set; }
            public bool Mandatory { get; set; }
        }

        /// <summary>
        /// Adapts a delegate into a BroadcastReceiver, so the completion handler can be a lambda
        /// that captures the download ID and the manager.
        /// </summary>
        private class BroadcastReceiverInline : global::Android.Content.BroadcastReceiver
        {
            private readonly Action<global::Android.Content.Context, global::Android.Content.Intent> _handler;
            public BroadcastReceiverInline(Action<global::Android.Content.Context, global::Android.Content.Intent> handler)
            {
                _handler = handler;
            }
            public override void OnReceive(global::Android.Content.Context context, global::Android.Content.Intent intent)
            {
                _handler?.Invoke(context, intent);
            }
        }
        /// <summary>
        /// Uses HEAD so the APK body is not fetched. Any non-2xx status or exception counts as the
        /// file being absent.
        /// </summary>
        private static async Task<bool> RemoteFileExists(string url)
        {
            try
            {
                using var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Head, url);
                var response = await client.SendAsync(request);

                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
