/*
 * Builds one test phone. It makes a temp folder with a device directory and an API directory,
 * writes a copy of testdata.json with the Android version overwritten, and starts the sensor API
 * in process on a free loopback port. Run feeds commands to Program.Start with quit appended and
 * returns everything printed, so each Run is one app launch over the same device folder. Helpers
 * read and write the prefs JSON and the EstiaLocal.db3 readings table directly, so tests can set
 * up and check state between runs. Because the environment variables and Phone statics are
 * process-wide, parallel tests are turned off.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SensorApi;
using Solvotor.Core.Models;
using SQLite;
using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdaLia.Tests;

// One phone in a fresh device folder, and the replacement API started in process on 127.0.0.1 from the test data;
// the app is started the way the start does it and driven through the same commands.
public sealed class PhoneSession : IDisposable
{
    /// <summary>
    /// These are the commands for the demo account, spread into longer lists with [.. Login, ...].
    /// </summary>
    public static readonly string[] Login = ["type UserEntry demo", "type PassEntry demo123", "tap Είσοδος"];
    public static readonly string[] Adverts =
    [
        "A4:C1:38:11:22:33 fe95 5020AA010133221138C1A40D1004E600F401",
        "AC:23:3F:A8:C9:13 ffe1 A1135A1580",
        "A4:C1:38:44:55:66 181a A4C13844556600C33750 ATC_445566"
    ];
    /// <summary>
    /// These are captured when the class first loads, before any test changes Phone.AndroidId or
    /// SdkLevel, so each constructor can restore them.
    /// </summary>
    private static readonly string DefaultAndroidId = Phone.AndroidId;
    private static readonly int DefaultSdkLevel = Phone.SdkLevel;

    /// <summary>
    /// Each session gets its own prefixed temp folder, and everything it creates lives under it, so
    /// Dispose can remove it all with one recursive delete.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("obdalia-").FullName;
    private readonly WebApplication _api;

    public PhoneSession(string version = "1.0", bool withApk = false)
    {
        Device = Directory.CreateDirectory(Path.Combine(_root, "device")).FullName;
        // Creates api/downloads and keeps its parent, the API folder that holds data.json.
        var server = Directory.CreateDirectory(Path.Combine(_root, "api", "downloads")).Parent!.FullName;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "testdata.json")))!;
        // The update tests change this version to make the app offer, or not offer, an update.
        data["android"]!["version"] = version;
        File.WriteAllText(Path.Combine(server, "data.json"), data.ToJsonString());
        if (withApk) File.WriteAllBytes(Path.Combine(server, "downloads", "obdalia.apk"), [0x50, 0x4B, 3, 4]);
        // Port 0 lets the OS choose a free port, and the bound address is read back from Urls once
        // the server has started.
        _api = SensorApiServer.Create(Path.Combine(server, "data.json"), "http://127.0.0.1:0");
        _api.StartAsync().GetAwaiter().GetResult();
        ApiUrl = _api.Urls.First();
        // One chained assignment sets all four phone flags to true.
        Phone.BluetoothOn = Phone.PermissionsGranted = Phone.BatteryOptimizationIgnored = Phone.InstallAllowed = true;
        Phone.AndroidId = DefaultAndroidId;
        Phone.SdkLevel = DefaultSdkLevel;
        // These are set every time so the next Run uses this session's folder and API, even after
        // another session has run.
        Environment.SetEnvironmentVariable("OBDALIA_DEVICE", Device);
        Environment.SetEnvironmentVariable("OBDALIA_API_URL", ApiUrl);
    }

    public string Device { get; }
    public string ApiUrl { get; }
    private string Data => Path.Combine(Device, "data");
    private string PrefsFile => Path.Combine(Data, "shared_prefs.json");

    public string Run(params string[] commands)
    {
        var output = new StringWriter();
        // Appending quit makes Start end after the given commands; with no commands, the app just
        // starts and quits, which tests use to see the first screen.
        ObdaLia.Host.Program.Start(new StringReader(string.Join("\n", commands.Append("quit"))), output);
        return output.ToString();
    }

    // The screen printed after a command (the last one of that command in the output).
    public static string After(string output, string command)
    {
        // The search runs backwards for '> command\n' to find the last echo, then forwards from
        // start+2 to the next prompt. For '> a\nX\n> quit', After(output, "a") gives '> a\nX'; for
        // the final command, the slice runs to the end of the output.
        var start = output.LastIndexOf("> " + command + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, "command not in output: " + command);
        var end = output.IndexOf("\n> ", start + 2, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..end];
    }

    /// <summary>
    /// The server stays allocated for Dispose; tests call this when they need the API unreachable.
    /// </summary>
    public void StopApi() => _api.StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Turning the proxy off sends the loopback request straight to the in-process API.
    /// </summary>
    public string Get(string path) => new HttpClient(new HttpClientHandler { UseProxy = false }).GetStringAsync(ApiUrl + path).GetAwaiter().GetResult();

    public void WriteDeviceFile(string name, params string[] lines) => File.WriteAllLines(Path.Combine(Device, name), lines);

    /// <summary>
    /// A missing prefs file reads as an empty dictionary, so tests cannot tell it from an empty
    /// file.
    /// </summary>
    public Dictionary<string, string> Prefs() =>
        File.Exists(PrefsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsFile))! : new();

    /// <summary>
    /// New values merge into the existing prefs, and the data folder is created so this works
    /// before the app has ever run.
    /// </summary>
    public void SetPrefs(params (string Key, string Value)[] values)
    {
        var prefs = Prefs();
        foreach (var (key, value) in values) prefs[key] = value;
        Directory.CreateDirectory(Data);
        File.WriteAllText(PrefsFile, JsonSerializer.Serialize(prefs));
    }

    public bool DatabaseExists => File.Exists(Path.Combine(Data, "EstiaLocal.db3"));

    /// <summary>
    /// Creates the data folder and table if needed, so Seed and Readings work before the app has
    /// created its database.
    /// </summary>
    private SQLiteConnection Db()
    {
        Directory.CreateDirectory(Data);
        var db = new SQLiteConnection(Path.Combine(Data, "EstiaLocal.db3"));
        db.CreateTable<SensorDataPoint>(CreateFlags.ImplicitPK | CreateFlags.AutoIncPK);
        return db;
    }

    public void Seed(IEnumerable<SensorDataPoint> points)
    {
        using var db = Db();
        db.InsertAll(points);
    }

    public List<SensorDataPoint> Readings()
    {
        using var db = Db();
        return db.Table<SensorDataPoint>().ToList();
    }

    public static SensorDataPoint Point(string mac, string value, DateTime timestamp, bool sent = false, int type = 1) =>
        new() { Mac = mac, MeasurementTypeId = type, Value = value, Battery = 90, Timestamp = timestamp, IsSent = sent };

    /// <summary>
    /// Deletion can throw IOException while a file is still held open; the leftover folder is then
    /// left behind and the test still passes.
    /// </summary>
    public void Dispose()
    {
        _api.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
        }
    }
}
