// Stand-in for the phone itself (not a real device): its storage folder, radio, services, receivers and downloads,
// its UI thread, and the command loop that a user or a test drives it with, printing the screen as text.
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Application = Microsoft.Maui.Controls.Application;

namespace StandIn
{
    // The UI thread: posts are queued and run by the command loop.
    public sealed class UiContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
        private int _operations;
        internal bool Closed;

        public Thread Thread { get; } = Thread.CurrentThread;

        /// <summary>
        /// Once Closed is set, posted work is dropped without a trace, whereas the base
        /// SynchronizationContext queues every post to the thread pool.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            if (!Closed) _queue.Add((d, state));
        }

        /// <summary>
        /// The base SynchronizationContext does nothing in OperationStarted and OperationCompleted;
        /// here they keep the count of running operations that RunUntilIdle waits to fall to zero.
        /// </summary>
        public override void OperationStarted() => Interlocked.Increment(ref _operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);
        /// <summary>
        /// Returns this same context rather than a new instance as the base SynchronizationContext
        /// does, so every copy posts into the one queue that the command loop drains.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        // Runs queued work until the async handlers started have finished and nothing has come for a moment.
        internal void RunUntilIdle()
        {
            var quiet = Stopwatch.StartNew();
            var limit = Stopwatch.StartNew();
            while (limit.Elapsed < TimeSpan.FromSeconds(60))
            {
                if (_queue.TryTake(out var work, 20))
                {
                    Execute(work);
                    quiet.Restart();
                }
                else if (Volatile.Read(ref _operations) <= 0 && quiet.ElapsedMilliseconds > 250)
                {
                    return;
                }
            }
        }

        internal void RunFor(TimeSpan time)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < time)
                if (_queue.TryTake(out var work, time - clock.Elapsed)) Execute(work);
        }

        private static void Execute((SendOrPostCallback Callback, object State) work)
        {
            try
            {
                work.Callback(work.State);
            }
            catch (Exception e)
            {
                Phone.Say($"CRASH {e.GetType().Name}: {e.Message}");
                Console.Error.WriteLine(e);
            }
        }
    }

    public static class Phone
    {
        private static TextReader _in;
        private static TextWriter _out;
        private static int _startId;
        private static long _downloadId;

        // Set by a test before a start; the defaults are a phone that allows everything.
        public static bool BluetoothOn = true;
        public static bool PermissionsGranted = true;
        public static bool BatteryOptimizationIgnored = true;
        public static bool InstallAllowed = true;
        public static string AndroidId = "5f2b9c0d41e7a863";
        public static int SdkLevel = (int)BuildVersionCodes.UpsideDownCake;

        public static string Folder { get; private set; }
        public static bool Online { get; private set; } = true;
        public static bool Emulator => System.Environment.GetEnvironmentVariable("OBDALIA_EMULATOR") == "1";
        public static UiContext Ui { get; private set; }
        internal static bool Shown { get; private set; }
        internal static readonly HttpClient Http = new();
        internal static readonly Dictionary<System.Type, Service> Services = new();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new();
        internal static readonly List<ScanCallback> Scans = new();
        internal static readonly ConcurrentDictionary<long, string> Downloads = new();

        public static string AppVersion =>
            Android.App.Application.Context?.GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];

        public static void Say(string line)
        {
            lock (_out) _out.WriteLine(line);
        }

        // An alert or dialog with two buttons takes the next input line as the answer.
        internal static bool Ask(string prompt, string accept, string cancel)
        {
            Say(cancel == null ? $"{prompt} [{accept}]" : $"{prompt} [{accept}/{cancel}]");
            if (cancel == null) return true;
            var answer = _in.ReadLine()?.Trim();
            Say("> " + answer);
            return string.Equals(answer, accept, StringComparison.OrdinalIgnoreCase) || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
        }

        // Starts the app (launch: MainApplication, then the launcher activity) and runs the command loop until quit or end of input.
        public static void Run(TextReader input, TextWriter output, Action launch)
        {
            _in = input;
            _out = output;
            var device = System.Environment.GetEnvironmentVariable("OBDALIA_DEVICE");
            Folder = Directory.CreateDirectory(string.IsNullOrEmpty(device) ? ".device" : device).FullName;
            Reset();
            HttpClient.DefaultProxy = new NetworkSwitch();
            var previous = SynchronizationContext.Current;
            Ui = new UiContext();
            SynchronizationContext.SetSynchronizationContext(Ui);
            using var radio = new Timer(_ => Ui.Post(__ => DeliverAdverts(), null), null, 1000, 1000);
            try
            {
                launch();
                Ui.RunUntilIdle();
                PrintScreen();
                string line;
                while ((line = _in.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    Say("> " + line);
                    if (line == "quit") break;
                    try
                    {
                        Execute(line);
                    }
                    catch (Exception e)
                    {
                        Say($"ERROR {e.Message}");
                    }
                    Ui.RunUntilIdle();
                    PrintScreen();
                }
            }
            finally
            {
                // The app's process ends: its services stop and nothing more reaches this screen.
                foreach (var service in Services.Values.ToList()) service.OnDestroy();
                Ui.Closed = true;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static void Reset()
        {
            Services.Clear();
            Receivers.Clear();
            Scans.Clear();
            Downloads.Clear();
            MessagingCenter.Reset();
            Routing.Routes.Clear();
            Connectivity.Radio.Reset();
            Online = true;
            Shown = false;
        }

        public static void Launch(Android.App.Activity activity)
        {
            // Only OnCreate, with a null bundle, and then OnResume are called; the OnStart that
            // Android calls between them never runs here.
            activity.OnCreate(null);
            activity.OnResume();
        }

        internal static void ShowMainPage()
        {
            Shown = true;
            Application.Current?.MainPage?.Appear();
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = intent.ComponentType ?? throw new InvalidOperationException("no service for " + intent);
            if (!Services.TryGetValue(type, out var service))
            {
                service = (Service)Activator.CreateInstance(type);
                Services[type] = service;
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++_startId);
            return new ComponentName("com.company.obdalia", type.FullName);
        }

        internal static bool StopService(Intent intent)
        {
            if (intent.ComponentType == null || !Services.Remove(intent.ComponentType, out var service)) return false;
            service.OnDestroy();
            return true;
        }

        private static void Broadcast(Intent intent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers;
            // A receiver is chosen by its filter's action alone; unlike Android's intent filter
            // matching, categories and data are not compared.
            lock (Receivers) receivers = Receivers.Where(r => r.Filter.Action == intent.Action).ToList();
            foreach (var r in receivers) r.Receiver.OnReceive(r.Context, intent);
        }

        // The download manager fetches the URL into the Download folder, then broadcasts ACTION_DOWNLOAD_COMPLETE.
        internal static long Download(string url, string title, string file)
        {
            var id = Interlocked.Increment(ref _downloadId);
            var ui = Ui;
            ui.OperationStarted();
            Task.Run(async () =>
            {
                try
                {
                    var bytes = await Http.GetByteArrayAsync(url);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    await File.WriteAllBytesAsync(file, bytes);
                    Downloads[id] = file;
                    Say($"NOTIFICATION {title}: λήψη ολοκληρώθηκε ({Path.GetFileName(file)})");
                }
                catch (Exception)
                {
                    Say($"NOTIFICATION {title}: η λήψη απέτυχε");
                }
                ui.Post(_ =>
                {
                    try
                    {
                        Broadcast(new Intent(DownloadManager.ActionDownloadComplete).PutExtra(DownloadManager.ExtraDownloadId, id));
                    }
                    finally
                    {
                        ui.OperationCompleted();
                    }
                }, null);
            });
            return id;
        }

        // The radio hears every line of ble-adverts.txt once a second: "<MAC> <16-bit service UUID hex> <service data hex> [<name>]".
        private static void DeliverAdverts()
        {
            List<ScanCallback> scans;
            lock (Scans) scans = Scans.ToList();
            var file = Path.Combine(Folder, "ble-adverts.txt");
            if (!BluetoothOn || scans.Count == 0 || !File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Trim().Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || parts[0].StartsWith('#')) continue;
                var result = new ScanResult
                {
                    Device = new BluetoothDevice { Address = parts[0].ToUpperInvariant() },
                    ScanRecord = new ScanRecord
                    {
                        DeviceName = parts.Length > 3 ? parts[3] : null,
                        ServiceData = new Dictionary<ParcelUuid, byte[]>
                        {
                            [ParcelUuid.FromString($"0000{parts[1]}-0000-1000-8000-00805f9b34fb")] = Convert.FromHexString(parts[2])
                        }
                    }
                };
                foreach (var scan in scans) scan.OnScanResult(ScanCallbackType.AllMatches, result);
            }
        }

        private static Page Screen => Application.Current?.MainPage?.Shown;

        private static void Execute(string line)
        {
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "type":
                    var nameAndText = arg.Split(' ', 2);
                    ((Entry)Find(Screen, nameAndText[0])).Text = nameAndText.Length > 1 ? nameAndText[1] : "";
                    break;
                case "tap":
                    Tap(arg);
                    break;
                case "toggle":
                    var toggle = (Switch)Find(Screen, arg);
                    if (toggle.IsEnabled) toggle.IsToggled = !toggle.IsToggled;
                    else Say("(ανενεργό)");
                    break;
                case "refresh":
                    ((RefreshView)Find(Screen, arg)).IsRefreshing = true;
                    break;
                case "back":
                    if (!(Application.Current?.MainPage is Shell shell && shell.Back())) Say("(δεν υπάρχει προηγούμενη οθόνη)");
                    break;
                case "wait":
                    Ui.RunFor(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    break;
                case "network":
                    Online = arg == "on";
                    Connectivity.Radio.Raise();
                    break;
                case "show":
                    break;
                default:
                    Say("commands: type <name> <text>, tap <name or text>, tap <list> <n>, toggle <name>, refresh <name>, back, wait <seconds>, network on|off, show, quit");
                    break;
            }
        }

        private static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement { IsVisible: false }) yield break;
            yield return element;
            foreach (var child in element.LogicalChildren.SelectMany(Visible)) yield return child;
        }

        private static Element Find(Element root, string name) =>
            Visible(root).FirstOrDefault(e => e.XName == name) ?? throw new InvalidOperationException("no element " + name + " on the screen");

        private static void Tap(string arg)
        {
            var words = arg.Split(' ');
            if (words.Length == 2 && int.TryParse(words[1], out var n) && Visible(Screen).FirstOrDefault(e => e.XName == words[0]) is CollectionView list)
            {
                var item = list.ItemViews().ElementAtOrDefault(n - 1) ?? throw new InvalidOperationException("no item " + n);
                var owner = Visible(item).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                if (owner == null) Say("(τίποτα να πατηθεί)");
                else owner.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(owner);
                return;
            }
            var elements = Visible(Screen).ToList();
            var web = elements.OfType<WebView>().FirstOrDefault(w => w.Links.ContainsKey(arg));
            if (web != null)
            {
                web.Navigate(web.Links[arg]);
                return;
            }
            var target = elements.FirstOrDefault(e => e.XName == arg) ?? elements.FirstOrDefault(e => e switch
            {
                Button b => b.Text == arg,
                Label l => l.Text == arg,
                ImageButton i => i.Source == arg,
                _ => false
            }) ?? throw new InvalidOperationException("nothing shown as " + arg);
            if (target is VisualElement { IsEnabled: false })
            {
                Say("(ανενεργό)");
                return;
            }
            switch (target)
            {
                case Button button:
                    button.SendClicked();
                    return;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return;
            }
            for (var e = target; e != null; e = e.Parent)
            {
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                {
                    tap.SendTapped(view);
                    return;
                }
            }
            Say("(τίποτα να πατηθεί)");
        }

        private static void PrintScreen()
        {
            try
            {
                var page = Screen;
                if (page == null) return;
                Say($"== {page.Title ?? page.GetType().Name} ==");
                Print(page, "");
            }
            catch (Exception e)
            {
                Say($"CRASH {e.GetType().Name}: {e.Message}");
            }
        }

        private static void Print(Element element, string indent)
        {
            switch (element)
            {
                case VisualElement { IsVisible: false }:
                    return;
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text)) Say(indent + label.Text);
                    return;
                case Entry entry:
                    Say($"{indent}[{entry.XName ?? entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]");
                    return;
                case Button button:
                    Say($"{indent}[{button.Text}]{(button.IsEnabled ? "" : " (ανενεργό)")}");
                    return;
                case ImageButton imageButton:
                    Say($"{indent}[{imageButton.Source}]");
                    return;
                case Image image:
                    Say($"{indent}({image.Source}{(image.Opacity < 1 ? ", αχνό" : "")})");
                    return;
                case Switch toggle:
                    Say($"{indent}[{toggle.XName}: {(toggle.IsToggled ? "on" : "off")}]{(toggle.IsEnabled ? "" : " (ανενεργό)")}");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) Say(indent + "(φόρτωση...)");
                    return;
                case CollectionView list:
                    var items = list.ItemViews();
                    if (items.Count == 0 && list.EmptyView is Element empty) Print(empty, indent);
                    else if (items.Count == 0 && list.EmptyView != null) Say(indent + list.EmptyView);
                    for (var i = 0; i < items.Count; i++)
                    {
                        Say($"{indent}{i + 1}.");
                        Print(items[i], indent + "   ");
                    }
                    return;
                case WebView web:
                    if (web.Url == null) return;
                    Say($"{indent}WEB {web.Url}");
                    foreach (var text in web.Lines) Say(indent + "  " + text);
                    return;
            }
            foreach (var child in element.LogicalChildren) Print(child, indent);
        }
    }

    // With the network off every request of the app goes to a closed port on this machine, and fails.
    internal sealed class NetworkSwitch : IWebProxy
    {
        public ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:9/");
        public bool IsBypassed(Uri host) => Phone.Online;
    }

    // The web view's page as text: block elements become lines, links are shown as [text].
    internal static class Html
    {
        public static (List<string> Lines, Dictionary<string, string> Links) ToText(string html, Uri baseUri)
        {
            var links = new Dictionary<string, string>();
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<a\\b[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", m =>
            {
                var text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]+>", "")).Trim();
                links[text] = new Uri(baseUri, WebUtility.HtmlDecode(m.Groups[1].Value)).ToString();
                return "[" + text + "]";
            }, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</?(div|p|h\d|br|li|tr|table|ul|title|body)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
            var lines = html.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0).ToList();
            return (lines, links);
        }
    }
}
