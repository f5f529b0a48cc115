/*
 * Checks the edge cases behind the job tests, using the same PhoneSession driver. It covers advert
 * parsing per sensor kind, which readings a recording saves, and batched and refused uploads with
 * local cleanup. It also covers settings validation, login failures, offline behaviour of the
 * sensor list and live page, recording preconditions, update offers and a cancelled logout. Tests
 * that change Phone statics such as BluetoothOn or SdkLevel rely on the next session's constructor
 * to reset them, and Recorded is the stop command that ends each recording run.
 */
using StandIn;
using static ObdaLia.Tests.PhoneSession;

namespace ObdaLia.Tests;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    private const string Xiaomi = "XI1:A4:C1:38:11:22:33";
    private const string Recorded = "tap Stop Recording";

    [Fact]
    public void Adverts_AreParsedPerSensorKind_NegativeValues_BatteryMerged_UnknownIgnored_ShortXiaomiNoCrash()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // The lines cover the cases in the test name: several sensor kinds, negative values, two
        // adverts for one MAC, a short advert and an unknown one that must not be listed.
        phone.WriteDeviceFile("ble-adverts.txt",
            "A4:C1:38:77:88:99 fe95 5020AA010199887738C1A40D1004E6",
            "A4:C1:38:11:22:33 fe95 5020AA010133221138C1A40D1004F6FFF401",
            "A4:C1:38:11:22:33 fe95 5020AA010133221138C1A40A100164",
            "AC:23:3F:A8:C9:13 ffe1 A1135AFF80",
            "A4:C1:38:44:55:66 181a A4C138445566FFF13750 ATC_445566",
            "11:22:33:44:55:66 1234 00112233445566778899 Άγνωστο");
        // No Start Recording is tapped; opening the recording screen and waiting is enough for
        // these adverts to be shown.
        var output = phone.Run("tap Καταγραφή", "wait 3");
        Assert.DoesNotContain("CRASH", output);
        var screen = After(output, "wait 3");
        // The two adverts for this MAC end up in a single entry that shows temperature, humidity
        // and battery together.
        Assert.Contains("Ψυγείο 1\n   XI1:A4:C1:38:11:22:33\n   -1.0 °C\n   50 %\n   Μπαταρία 100%", screen);
        Assert.Contains("Καταψύκτης\n   ME9:AC:23:3F:A8:C9:13\n   -0.5 °C\n   0 %\n   Μπαταρία 90%", screen);
        Assert.Contains("Αποθήκη\n   ATC:A4:C1:38:44:55:66\n   -1.5 °C\n   55 %\n   Μπαταρία 80%", screen);
        Assert.DoesNotContain("11:22:33:44:55:66", screen);
    }

    [Fact]
    public void Saving_GpsReadingOnlyWithGpsEnabledAndAFix_NothingForASensorWithoutValues()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        phone.SetPrefs(("RecordingInterval", "1"), ("GpsEnabled", "True"));
        // The extra line adds a MAC that may only get a type 3 row; no temperature or humidity row
        // is saved for it.
        phone.WriteDeviceFile("ble-adverts.txt", [.. Adverts, "A4:C1:38:77:88:99 fe95 5020AA010199887738C1A40A100164"]);
        phone.WriteDeviceFile("location.txt", "37.983810 23.727539");
        phone.Run("tap Καταγραφή", "tap Start Recording", "wait 3", Recorded);
        var saved = phone.Readings();
        // The location row stores latitude and longitude joined by ';', keeping the six decimals
        // from location.txt.
        Assert.Contains(saved, r => r.Mac == "ATC:A4:C1:38:44:55:66" && r.MeasurementTypeId == 3 && r.Value == "37.983810;23.727539");
        Assert.DoesNotContain(saved, r => r.Mac == "ME9:AC:23:3F:A8:C9:13" && r.MeasurementTypeId == 2);
        Assert.DoesNotContain(saved, r => r.Mac == "XI1:A4:C1:38:77:88:99" && r.MeasurementTypeId != 3);

        // With the fix file gone, a second recording adds rows but no new type 3 rows: the type 3
        // count stays the same while the total grows.
        File.Delete(Path.Combine(phone.Device, "location.txt"));
        phone.Run("tap Καταγραφή", "tap Start Recording", "wait 3", Recorded);
        Assert.Equal(saved.Count(r => r.MeasurementTypeId == 3), phone.Readings().Count(r => r.MeasurementTypeId == 3));
        Assert.True(phone.Readings().Count > saved.Count);
    }

    [Fact]
    public void Sync_MoreThanOneBatchAllEndSent()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // 250 unsent readings one second apart, which the test name says takes more than one
        // upload batch; afterwards the count must still be exactly 250, all sent.
        phone.Seed(Enumerable.Range(0, 250).Select(i => Point(Xiaomi, $"{i}.00", DateTime.Now.AddSeconds(-i))));
        phone.Run("network off", "network on");
        var readings = phone.Readings();
        Assert.Equal(250, readings.Count);
        Assert.All(readings, r => Assert.True(r.IsSent));
    }

    [Fact]
    public void Sync_RefusedUploadMarksNothing_CleanupRemovesOnlySentOlderThanDaysToKeep()
    {
        using var phone = new PhoneSession();
        // Prefs set without a login make the start open the shell directly, and LocalDaysToKeep 7
        // sets the age after which sent rows are removed.
        phone.SetPrefs(("CustomerID", "1"), ("DeviceID", Phone.AndroidId), ("LocalDaysToKeep", "7"));
        phone.Seed([
            Point(Xiaomi, "1.00", DateTime.Now.AddDays(-10)),
            Point(Xiaomi, "2.00", DateTime.Now.AddDays(-10), sent: true),
            Point(Xiaomi, "3.00", DateTime.Now.AddDays(-1), sent: true)]);
        phone.Run("wait 1");
        var left = phone.Readings().OrderBy(r => r.Value).Select(r => (r.Value, r.IsSent));
        // Trace: 1.00 is unsent and stays although it is 10 days old; 2.00 is sent and 10 days
        // old, past 7, so it is gone; 3.00 is sent but 1 day old, so it stays. Ordering by Value
        // makes the comparison independent of row order.
        Assert.Equal([("1.00", false), ("3.00", true)], left);
    }

    [Fact]
    public void Settings_OutOfRangeOrNonNumberWarnAndSaveNothing_GpsSwitchAndStoredGpsOffWithoutPermission()
    {
        using var phone = new PhoneSession();
        // Each save fixes the previous field and breaks the next one: interval 59 is under 60,
        // retention 0 is under 1, sync 99 is under 100, and then the sync value is not a number.
        var output = phone.Run("type UserEntry nogps", "type PassEntry nogps123", "tap Είσοδος", "tap Ρυθμίσεις",
            "type IntervalEntry 59", "tap Αποθήκευση Ρυθμίσεων",
            "type IntervalEntry 60", "type LocalRetentionEntry 0", "tap Αποθήκευση Ρυθμίσεων",
            "type LocalRetentionEntry 1", "type ApiSyncIntervalEntry 99", "tap Αποθήκευση Ρυθμίσεων",
            "type ApiSyncIntervalEntry σύντομα", "tap Αποθήκευση Ρυθμίσεων");
        Assert.Contains("[GpsEnabledSwitch: off] (ανενεργό)", After(output, "tap Ρυθμίσεις"));
        Assert.Contains("ALERT Σφάλμα: Το διάστημα καταγραφής πρέπει να είναι τουλάχιστον 60 δευτερόλεπτα.", output);
        Assert.Contains("ALERT Σφάλμα: Οι ημέρες διατήρησης πρέπει να είναι τουλάχιστον 1.", output);
        Assert.Contains("ALERT Σφάλμα: Το διάστημα συγχρονισμού πρέπει να είναι τουλάχιστον 100.", output);
        Assert.Contains("ALERT Σφάλμα: Παρακαλώ εισάγετε έγκυρους ακέραιους αριθμούς.", output);
        Assert.DoesNotContain("αποθηκεύτηκαν", output);
        // Since no save succeeded, none of the three setting keys may exist in prefs.
        Assert.Empty(phone.Prefs().Keys.Intersect(["RecordingInterval", "LocalDaysToKeep", "ApiSyncInterval"]));

        // Even with GpsEnabled forced to True, opening settings for this account shows the switch
        // off and writes False back.
        phone.SetPrefs(("GpsEnabled", "True"));
        Assert.Contains("[GpsEnabledSwitch: off] (ανενεργό)", After(phone.Run("tap Ρυθμίσεις"), "tap Ρυθμίσεις"));
        Assert.Equal("False", phone.Prefs()["GpsEnabled"]);
    }

    [Fact]
    public void Login_EmptyFieldWarns_WrongPasswordAndInactiveUserRefused()
    {
        using var phone = new PhoneSession();
        // The first tap has no password, the second has a wrong password, and the third uses the
        // inactive account; the last two must give the same failure alert.
        var output = phone.Run("type UserEntry demo", "tap Είσοδος",
            "type PassEntry wrong", "tap Είσοδος",
            "type UserEntry inactive", "type PassEntry inactive123", "tap Είσοδος");
        Assert.Contains("ALERT Προσοχή: Παρακαλώ συμπληρώστε Όνομα Χρήστη και Κωδικό. [OK]\n== SOLVOTOR", output);
        // Splitting on the alert and subtracting one counts its occurrences, which must be exactly
        // two.
        Assert.Equal(2, output.Split("ALERT Αποτυχία: Λάθος στοιχεία σύνδεσης ή ανενεργός χρήστης.").Length - 1);
        Assert.Contains("== SOLVOTOR Log in ==", After(output, "tap Είσοδος"));
        Assert.DoesNotContain("CustomerID", phone.Prefs().Keys);
    }

    [Fact]
    public void Sensors_OfflineShowCachedList_OrWarnWithoutCache()
    {
        using var phone = new PhoneSession();
        // The list loaded at the online login stays cached, so a refresh with the API stopped and
        // the network off still shows it.
        phone.Run(Login);
        phone.StopApi();
        var screen = After(phone.Run("network off", "tap refresh_orange.png"), "tap refresh_orange.png");
        Assert.Contains("1.\n   Ψυγείο 1", screen);

        // This session only has prefs and has never loaded the list, so an offline refresh warns
        // instead.
        using var fresh = new PhoneSession();
        fresh.SetPrefs(("CustomerID", "1"), ("DeviceID", Phone.AndroidId));
        fresh.StopApi();
        var output = fresh.Run("network off", "tap refresh_orange.png");
        Assert.Contains("ALERT Προσοχή: Απαιτείται σύνδεση στο internet για την πρώτη φόρτωση. [OK]", After(output, "tap refresh_orange.png"));
    }

    [Fact]
    public void Live_OtherHostCancelled_SameHostAllowed_OfflineShowsPanel()
    {
        using var phone = new PhoneSession();
        // The Solvotor link leads off the API host and must be cancelled, while Ανανέωση reloads
        // the same host. With the network off, leaving and reopening the live tab must show the
        // offline panel.
        var output = phone.Run([.. Login, "tap Κατάσταση", "tap Solvotor", "tap Ανανέωση", "network off", "tap Αισθητήρες", "tap Κατάσταση"]);
        Assert.Contains("WEB navigation cancelled: https://www.solvotor.example/", After(output, "tap Solvotor"));
        var same = After(output, "tap Ανανέωση");
        Assert.DoesNotContain("cancelled", same);
        Assert.Contains($"WEB {phone.ApiUrl}/status.aspx?TransID=1&uID=11", same);
        var offline = After(output, "tap Κατάσταση");
        Assert.Contains("Δεν υπάρχει σύνδεση στο διαδίκτυο\n[Δοκιμάστε ξανά]", offline);
        // No WEB line means no page load was attempted.
        Assert.DoesNotContain("WEB ", offline);
    }

    [Fact]
    public void Recording_BluetoothOffOrRefusedPermissionsWarnAndStartNoService_Android11AsksNoBluetoothPermission()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        // With Bluetooth off, the app asks for it to be enabled and warns, and no recording
        // notification appears.
        Phone.BluetoothOn = false;
        var output = phone.Run("tap Καταγραφή", "tap Start Recording");
        Assert.Contains("ACTIVITY android.bluetooth.adapter.action.REQUEST_ENABLE\nALERT Bluetooth: Ενεργοποιήστε το Bluetooth για να συνεχίσετε. [OK]", output);
        Assert.DoesNotContain("NOTIFICATION", output);

        Phone.BluetoothOn = true;
        Phone.PermissionsGranted = false;
        output = phone.Run("tap Καταγραφή", "tap Start Recording");
        Assert.Contains("ALERT Σφάλμα: Απαιτούνται άδειες για την καταγραφή. [OK]", output);
        Assert.DoesNotContain("NOTIFICATION", output);
        // The button still reads Start Recording, so recording never switched on.
        Assert.Contains("[Start Recording]", After(output, "tap Start Recording"));

        Phone.PermissionsGranted = true;
        // SDK 30 is Android 11, where recording starts with the granted permissions alone.
        Phone.SdkLevel = 30;
        Assert.Contains("NOTIFICATION Solvotor Sensor Recording", phone.Run("tap Καταγραφή", "tap Start Recording"));
    }

    [Fact]
    public void Recording_StopStopsTheServiceSyncsAndBringsPendingToZero()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        phone.SetPrefs(("RecordingInterval", "1"));
        phone.WriteDeviceFile("ble-adverts.txt", Adverts);
        // After(output, Recorded) ends at the 'wait 2' prompt, so the screen right after stopping
        // must already show zero pending.
        var output = phone.Run("tap Καταγραφή", "tap Start Recording", "wait 3", Recorded, "wait 2");
        Assert.Contains("Προς αποστολή: 0\n[Start Recording]", After(output, Recorded));
        var readings = phone.Readings();
        Assert.NotEmpty(readings);
        Assert.All(readings, r => Assert.True(r.IsSent));
        // Stopping removes the IsRecording key instead of setting it to a false value.
        Assert.False(phone.Prefs().ContainsKey("IsRecording"));
    }

    [Fact]
    public void Update_SameVersionOrMissingApkOfferNothing_WithoutInstallPermissionResumesLater()
    {
        // Neither the same version with a package nor a newer version without one may show a
        // dialog.
        using (var same = new PhoneSession(withApk: true))
            Assert.DoesNotContain("DIALOG", same.Run(Login));
        using (var missing = new PhoneSession(version: "1.1"))
            Assert.DoesNotContain("DIALOG", missing.Run(Login));

        using var phone = new PhoneSession(version: "1.1", withApk: true);
        // Without install permission, accepting opens the unknown-sources settings for the app's
        // package and stores the download URL in PendingUpdateUrl instead of downloading.
        Phone.InstallAllowed = false;
        var output = phone.Run([.. Login, "Ναι"]);
        Assert.Contains("ACTIVITY android.settings.MANAGE_UNKNOWN_APP_SOURCES package:com.company.obdalia", output);
        Assert.DoesNotContain("Η λήψη ξεκίνησε", output);
        Assert.Equal(phone.ApiUrl + "/downloads/obdalia.apk", phone.Prefs()["PendingUpdateUrl"]);

        // Once permission is granted, a plain start picks up the pending URL, hands the download
        // to the installer and removes the key.
        Phone.InstallAllowed = true;
        output = phone.Run();
        Assert.Contains("ACTIVITY android.intent.action.VIEW content://downloads/all_downloads/", output);
        Assert.DoesNotContain("PendingUpdateUrl", phone.Prefs().Keys);
    }

    [Fact]
    public void Logout_AnsweredNoChangesNothing()
    {
        using var phone = new PhoneSession();
        phone.Run(Login);
        phone.Seed([Point(Xiaomi, "20.00", DateTime.Now)]);
        // Answering Όχι keeps the settings screen, the database file and the stored CustomerID.
        var output = phone.Run("tap Ρυθμίσεις", "tap Αποσύνδεση", "Όχι");
        Assert.Contains("== Ρυθμίσεις ==", After(output, "Όχι"));
        Assert.True(phone.DatabaseExists);
        Assert.Equal("1", phone.Prefs()["CustomerID"]);
    }
}
