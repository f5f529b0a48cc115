/*
 * Drives the app end to end through PhoneSession, with one fact per job. Each test opens a fresh
 * session, runs the Login commands or seeds readings and prefs, then runs more commands. It then
 * checks the printed screen text (cut out with After), the stored prefs, the local readings table
 * or the API's status page. Each session brings its own API and device folder, and its constructor
 * resets the Phone statics, so a test starts from a known phone state. J13 alone needs no session
 * and checks the cipher class directly.
 */
using Solvotor.Core.UTI;
using StandIn;
using static ObdaLia.Tests.PhoneSession;

namespace ObdaLia.Tests;

// One short test a job (the job table of DESIGN.md).
public class JobTests
{
    /// <summary>
    /// The MAC strings carry a prefix before the six-byte address; J03 shows this one listed under
    /// the first sensor, Ψυγείο 1.
    /// </summary>
    private const string Xiaomi = "XI1:A4:C1:38:11:22:33";

    [Fact]
    public void J01_LoginStoresCustomerUserDeviceAndGps_ThenShowsShell()
    {
        using var phone = new PhoneSession();
        // Run appends quit, so the whole login and the screen that follows it end up in one output
        // string.
        var output = phone.Run(Login);
        Assert.Contains("ALERT Επιτυχία: Καλώς ήρθες Solvotor Demo [OK]", output);
        // After cuts the output from the last 'tap Είσοδος' echo to the next prompt, so this
        // checks the screen shown after login and not the login form.
        Assert.Contains("== Αισθητήρες ==", After(output, "tap Είσοδος"));
        var prefs = phone.Prefs();
        // Comparing one tuple makes a failure show all four stored values at once; DeviceID must
        // equal the id the Phone reports, the same id J02 changes to force a fresh login.
        Assert.Equal(("1", "11", Phone.AndroidId, "1"), (prefs["CustomerID"], prefs["UserID"], prefs["DeviceID"], prefs["AllowGps"]));
    }

    [Fact]
    public void J02_SecondStartGoesToShellAndSyncs_AnotherDeviceClearsPrefs()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // The seeded reading starts unsent; with prefs already stored, a plain start opens the
        // shell, and after 'wait 1' every reading must be marked sent.
        phone.Seed([Point(Xiaomi, "20.00", DateTime.Now)]);
        Assert.StartsWith("== Αισθητήρες ==", phone.Run("wait 1"));
        Assert.All(phone.Readings(), r => Assert.True(r.IsSent));

        // A device id other than the one stored at login makes the next start drop the stored
        // prefs and show the login screen.
        Phone.AndroidId = "0000000000000001";
        Assert.StartsWith("== SOLVOTOR Log in ==", phone.Run());
        Assert.DoesNotContain("CustomerID", phone.Prefs().Keys);
    }

    [Fact]
    public void J03_SensorsListComesFromApi()
    {
        using var phone = new PhoneSession();
        var screen = After(phone.Run(Login), "tap Είσοδος");
        // The exact newline layout pins the list format: entries are numbered from 1, and each
        // shows its name and then its MAC.
        Assert.Contains("1.\n   Ψυγείο 1\n   XI1:A4:C1:38:11:22:33\n2.\n   Καταψύκτης", screen);
        Assert.Contains("Αποθήκη", screen);
        // Contains would also match a longer name, so this negative check makes a listing that
        // includes Αποθήκη Β fail.
        Assert.DoesNotContain("Αποθήκη Β", screen);
    }

    [Fact]
    public void J04_TappingSensorShowsItsReadingsNewestFirst()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // Two readings for the first sensor, an hour apart, plus one for another MAC whose 99.00
        // must stay off the first sensor's screen.
        phone.Seed([Point(Xiaomi, "20.00", DateTime.Now.AddHours(-1)), Point(Xiaomi, "21.00", DateTime.Now), Point("ME9:AC:23:3F:A8:C9:13", "99.00", DateTime.Now)]);
        var screen = After(phone.Run("tap DevicesList 1"), "tap DevicesList 1");
        Assert.StartsWith("> tap DevicesList 1\n== Ψυγείο 1 ==", screen);
        // IndexOf gives -1 for a missing value, so requiring 20.00 past index 0 keeps a missing
        // older reading from passing the order check; the newer 21.00 must print first.
        Assert.True(screen.IndexOf("21.00") < screen.IndexOf("20.00") && screen.IndexOf("20.00") > 0);
        Assert.DoesNotContain("99.00", screen);
    }

    [Fact]
    public void J05_RecordingListsTheThreeSensorKindsAndSavesTheirReadings()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // An interval of 1 lets several recording cycles fit inside the 'wait 4' below.
        phone.SetPrefs(("RecordingInterval", "1"));
        // Writes the advert lines and a location fix into the device folder for the recording to
        // pick up.
        phone.WriteDeviceFile("ble-adverts.txt", Adverts);
        phone.WriteDeviceFile("location.txt", "37.983810 23.727539");
        var output = phone.Run("tap Καταγραφή", "tap Start Recording", "wait 4");
        Assert.Contains("NOTIFICATION Solvotor Sensor Recording: Καταγραφή BLE ενεργή", output);
        var screen = After(output, "wait 4");
        foreach (var shown in new[] { "Ψυγείο 1", "23.0 °C", "Καταψύκτης", "21.5 °C", "Αποθήκη", "19.5 °C", "[Stop Recording]" })
            Assert.Contains(shown, screen);
        var saved = phone.Readings();
        // Temperatures are saved with two decimals and humidity as a whole number, as types 1 and
        // 2. No type 3 (location) row appears even though location.txt exists, because GpsEnabled
        // is not set to True in this session.
        Assert.Contains(saved, r => r.Mac == Xiaomi && r.MeasurementTypeId == 1 && r.Value == "23.00");
        Assert.Contains(saved, r => r.Mac == Xiaomi && r.MeasurementTypeId == 2 && r.Value == "50");
        Assert.Contains(saved, r => r.Mac == "ME9:AC:23:3F:A8:C9:13" && r.Value == "21.50");
        Assert.Contains(saved, r => r.Mac == "ATC:A4:C1:38:44:55:66" && r.MeasurementTypeId == 2 && r.Value == "55");
        Assert.DoesNotContain(saved, r => r.MeasurementTypeId == 3);
    }

    [Fact]
    public void J06_SyncUploadsUnsentReadingsAndMarksThemSent()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // One type 1 and one type 2 reading, both unsent.
        phone.Seed([Point(Xiaomi, "23.45", DateTime.Now), Point(Xiaomi, "48", DateTime.Now, type: 2)]);
        // The network off/on pair is the only thing run here, so the upload has to happen when the
        // network comes back.
        phone.Run("network off", "network on");
        Assert.All(phone.Readings(), r => Assert.True(r.IsSent));
        // The status page for customer 1 and user 11, the ids stored at login in J01, must now
        // show both uploaded values.
        var status = phone.Get("/status.aspx?TransID=1&uID=11");
        Assert.Contains("23.45", status);
        Assert.Contains("48", status);
    }

    [Fact]
    public void J07_LivePageShowsTheCustomersStatusPage()
    {
        using var phone = new PhoneSession();
        // The collection expression spreads Login and appends the tab tap, making one command
        // list.
        var screen = After(phone.Run([.. Login, "tap Κατάσταση"]), "tap Κατάσταση");
        // The WEB line names the page the app loads, and the page's text follows it, indented.
        Assert.Contains($"WEB {phone.ApiUrl}/status.aspx?TransID=1&uID=11\n  Κατάσταση αισθητήρων\n  Solvotor Demo", screen);
        Assert.Contains("  MAC: ATC:A4:C1:38:44:55:66", screen);
    }

    [Fact]
    public void J08_SettingsAreSavedAndShownAgain()
    {
        using var phone = new PhoneSession();
        // Each 'type' replaces a field's text. The settings screen is then left and reopened, so
        // the values shown last come from what was saved and not from entries still on screen.
        var output = phone.Run([.. Login, "tap Ρυθμίσεις", "type IntervalEntry 90", "type LocalRetentionEntry 3", "type ApiSyncIntervalEntry 200",
            "toggle GpsEnabledSwitch", "tap Αποθήκευση Ρυθμίσεων", "tap Αισθητήρες", "tap Ρυθμίσεις"]);
        Assert.Contains("ALERT Επιτυχία: Οι ρυθμίσεις αποθηκεύτηκαν! [OK]", output);
        var screen = After(output, "tap Ρυθμίσεις");
        foreach (var shown in new[] { "Solvotor Demo", "[IntervalEntry: 90]", "[ApiSyncIntervalEntry: 200]", "[LocalRetentionEntry: 3]", "[GpsEnabledSwitch: on]" })
            Assert.Contains(shown, screen);
    }

    [Fact]
    public void J09_AboutShowsTheVersionAndOpensTheLinks()
    {
        using var phone = new PhoneSession();
        var output = phone.Run([.. Login, "tap Ρυθμίσεις", "tap Σχετικά", "tap https://www.contoso.example", "tap support@contoso.example"]);
        // The about screen must show the session's default version.
        Assert.Contains("Version\n1.0\n", After(output, "tap Σχετικά"));
        Assert.Contains("OPEN https://www.contoso.example\n", output);
        // An e-mail address opens as a mailto: link, while a web address opens as it is.
        Assert.Contains("OPEN mailto:support@contoso.example\n", output);
    }

    [Fact]
    public void J10_LogoutDeletesTheDatabaseClearsPrefsAndShowsLogin()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        phone.Seed([Point(Xiaomi, "20.00", DateTime.Now)]);
        // The bare 'Ναι' answers the logout confirmation dialog.
        var output = phone.Run("tap Ρυθμίσεις", "tap Αποσύνδεση", "Ναι");
        Assert.Contains("== SOLVOTOR Log in ==", After(output, "Ναι"));
        // Prefs returns an empty dictionary both when the file is missing and when it is empty, so
        // either outcome passes.
        Assert.False(phone.DatabaseExists);
        Assert.Empty(phone.Prefs());
    }

    [Fact]
    public void J11_FooterSwitchesScreensAndHighlightsTheActiveOne()
    {
        using var phone = new PhoneSession();
        var output = phone.Run([.. Login, "tap Καταγραφή", "tap Κατάσταση"]);
        var recording = After(output, "tap Καταγραφή");
        Assert.Contains("== Καταγραφή ==", recording);
        // Inactive footer icons print with ', αχνό'; the exact sequence checks both which tab is
        // active and the footer order.
        Assert.Contains("(icon_sensors.png, αχνό)\nΑισθητήρες\n(icon_recording.png)\nΚαταγραφή\n(icon_live.png, αχνό)", recording);
        var live = After(output, "tap Κατάσταση");
        Assert.Contains("(icon_recording.png, αχνό)\nΚαταγραφή\n(icon_live.png)\nΚατάσταση\n(icon_settings.png, αχνό)", live);
        Assert.Contains("WEB ", live);
    }

    [Fact]
    public void J12_NewerVersionIsOfferedDownloadedAndHandedToTheInstaller()
    {
        // A newer version on the API side plus a package file there is what makes the app offer an
        // update after login.
        using var phone = new PhoneSession(version: "1.1", withApk: true);
        // This 'Ναι' accepts the update dialog.
        var output = phone.Run([.. Login, "Ναι"]);
        Assert.Contains("DIALOG Νέα έκδοση διαθέσιμη: Υπάρχει νέα έκδοση (1.1). Θέλετε να την κατεβάσετε; [Ναι/Όχι]", output);
        Assert.Contains("TOAST Η λήψη ξεκίνησε...", output);
        // The installer gets a content URI of the download with the Android package MIME type; the
        // download id may be any number.
        Assert.Matches(@"ACTIVITY android\.intent\.action\.VIEW content://downloads/all_downloads/\d+ application/vnd\.android\.package-archive", output);
        // Single fails on zero or several matches, so exactly one download must land in the
        // device's Download folder, holding the bytes the session served.
        var apk = Assert.Single(Directory.GetFiles(Path.Combine(phone.Device, "Download"), "estia_update_*.apk"));
        Assert.Equal(new byte[] { 0x50, 0x4B, 3, 4 }, File.ReadAllBytes(apk));
    }

    [Fact]
    public void J13_TripleDesEncryptsAndDecryptsBack()
    {
        // Round trip on the same instance: the cipher text must differ from the input, and null
        // passes through as null in both directions.
        var des = new WTripleDES();
        var cipher = des.Encrypt("Καλημέρα Solvotor 123");
        Assert.NotEqual("Καλημέρα Solvotor 123", cipher);
        Assert.Equal("Καλημέρα Solvotor 123", des.Decrypt(cipher));
        Assert.Null(des.Encrypt(null));
        Assert.Null(des.Decrypt(null));
    }
}
