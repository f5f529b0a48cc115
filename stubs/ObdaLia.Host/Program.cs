// The start of the headless app: plays the phone that runs ObdaLia (see stubs/AndroidMaui/Phone.cs).
using Android.Runtime;
using StandIn;

namespace ObdaLia.Host;

public static class Program
{
    public static void Main() => Start(Console.In, Console.Out);

    // OBDALIA_API_URL points the app's server settings at another server: same path and query, that URL's scheme, host and port.
    public static void Start(TextReader input, TextWriter output)
    {
        var api = Environment.GetEnvironmentVariable("OBDALIA_API_URL");
        if (!string.IsNullOrEmpty(api))
        {
            Globals.BaseUrl = Rebase(Globals.BaseUrl, api);
            Globals.LiveViewUrl = Rebase(Globals.LiveViewUrl, api);
        }
        Phone.Run(input, output, () =>
        {
            new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            Phone.Launch(new MainActivity());
        });
    }

    private static string Rebase(string url, string server)
    {
        var path = url.Substring(url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3));
        return new Uri(server).GetLeftPart(UriPartial.Authority) + path;
    }
}
