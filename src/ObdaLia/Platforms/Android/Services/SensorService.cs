/*
 * Foreground Android service of connected-device type that, on each start, ensures a
 * low-importance channel exists, posts an ongoing notification and promotes itself to the
 * foreground; binding is not supported.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace ObdaLia.Platforms.Android
{
    [Service(Enabled = true, Exported = false, ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeConnectedDevice)]
    public class SensorService : Service
    {
        /// <summary>
        /// Used both to create the channel and to build the notification, so the two always match.
        /// </summary>
        const string ChannelId = "sensor_channel";
        const int NotificationId = 1001;

        public override IBinder? OnBind(Intent? intent) => null!;

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent? intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            CreateNotificationChannel();

            var notification = new AndroidX.Core.App.NotificationCompat.Builder(this, ChannelId)
                .SetContentTitle("ObdaLia: Καταγραφή")
                .SetContentText("Γίνεται αναζήτηση αισθητήρων Minew...")
                .SetSmallIcon(17301628) // Δωρεάν εικονίδιο συστήματος
                .SetOngoing(true)
                .Build();

            // Σημαντικό για Android 14+
            StartForeground(NotificationId, notification);

            // Sticky asks the system to recreate the service after it is killed, calling
            // OnStartCommand again, possibly with a null intent.
            return StartCommandResult.Sticky;
        }

        private void CreateNotificationChannel()
        {
            // Channels exist only from Android 8.0 (O); earlier versions skip creation and the
            // compat builder ignores the channel id.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(ChannelId, "Sensor Recording", NotificationImportance.Low);
                var manager = (NotificationManager?)GetSystemService(NotificationService);
                manager?.CreateNotificationChannel(channel);
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
