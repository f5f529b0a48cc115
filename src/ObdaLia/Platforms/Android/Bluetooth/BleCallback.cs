/*
 * Receives Android BLE scan results, decodes temperature, humidity and battery readings from three
 * advertisement formats, and raises OnSensorDetected with the result. Single and batched results
 * both go through HandleScanResult. It tries the 0xFE95 service data first, then 0xFFE1, and then,
 * for devices whose name starts with ATC, the first service data entry. The matching parser builds
 * a SensorLog whose Mac carries a format prefix, and marks missing readings as NaN or -1. Readings
 * are then merged into a per-address cache, so each event carries the latest known value of every
 * field even when a packet reports only one.
 */
using global::Android.Bluetooth.LE;
using global::Android.OS;
using ObdaLia.Models;
using System.Collections.Concurrent;

namespace ObdaLia.Platforms.Android.Bluetooth
{
    /// <summary>
    /// Αυτή η κλάση συλλαμβάνει τα πακέτα BLE και αποκωδικοποιεί τα δεδομένα.
    /// Πρέπει να εκθέτει event που θα λαμβάνει ο Service για ενημέρωση του Dashboard.
    /// </summary>
    public class BleCallback : ScanCallback
    {
        /// <summary>
        /// Keyed by the raw device address without the format prefix. It holds one SensorLog
        /// instance per device, updated in place and passed to every subscriber, so handlers
        /// receive the same object on each sighting of a device.
        /// </summary>
        private readonly ConcurrentDictionary<string, SensorLog> _lastValues = new();
        /// <summary>
        /// Event για την επικοινωνία με τον SensorService.
        /// </summary>
        public event Action<SensorLog>? OnSensorDetected;

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult? result)
        {
            base.OnScanResult(callbackType, result);
            if (result != null) HandleScanResult(result);
        }

        public override void OnBatchScanResults(IList<ScanResult>? results)
        {
            base.OnBatchScanResults(results);
            if (results == null) return;

            foreach (var result in results)
            {
                HandleScanResult(result);
            }
        }

        /// <summary>
        /// Failures are not passed on, so subscribers get no event when scanning fails.
        /// </summary>
        public override void OnScanFailed(ScanFailure errorCode)
        {
            base.OnScanFailed(errorCode);
        }

        private void HandleScanResult(ScanResult result)
        {
            var record = result.ScanRecord;
            if (record == null) return;

            var macAddress = result.Device.Address;
            var deviceName = record.DeviceName ?? "";

            SensorLog? log = null;

            // 1. Xiaomi (0xFE95)
            var xiaomiData = record.GetServiceData(global::Android.OS.ParcelUuid.FromString("0000fe95-0000-1000-8000-00805f9b34fb"));
            // Packets shorter than 15 bytes skip this format, which also guarantees that data[14]
            // exists for the battery case in ParseXiaomi. When this data is present and long
            // enough, the 0xFFE1 format is not checked at all.
            if (xiaomiData != null && xiaomiData.Length >= 15)
            {
                log = ParseXiaomi(xiaomiData, macAddress);
            }
            // 2. Minew (0xFFE1)
            else
            {
                var minewData = record.GetServiceData(global::Android.OS.ParcelUuid.FromString("0000ffe1-0000-1000-8000-00805f9b34fb"));
                // Only frames whose first two bytes are 0xA1 and 0x13 are parsed. The length check
                // covers the bytes read at indexes 2 to 4.
                if (minewData != null && minewData.Length >= 5 && minewData[0] == 0xA1 && minewData[1] == 0x13)
                {
                    log = ParseMinew(minewData, macAddress);
                }
            }
            // 3. Pigeon / DIY ATC (Service Data)
            if (log == null && deviceName.StartsWith("ATC"))
            {
                byte[]? svcData = null;
                if (record.ServiceData != null && record.ServiceData.Count > 0)
                {
                    // When several service UUIDs are present, the dictionary's enumeration order
                    // decides which entry is taken.
                    foreach (var key in record.ServiceData.Keys)
                    {
                        svcData = record.GetServiceData(key);
                        break; // Παίρνουμε το πρώτο UUID αν δεν φίλτραρε ο scanner
                    }
                }

                if (svcData != null && svcData.Length >= 10)
                {
                    log = ParseATC(svcData, macAddress);
                }
            }
            if (log == null) return;

            
            // Εμπλουτισμός με τιμές από τη μνήμη αν λείπουν
            var finalLog = _lastValues.AddOrUpdate(macAddress, log, (_, old) =>
            {
                // On the first sighting the new log is stored as it is. After that, each field is
                // copied onto the cached instance only when present, so a humidity-only packet
                // keeps the last temperature. NaN marks a missing double, and battery counts as
                // missing at 0 or -1.
                if (!double.IsNaN(log.Temperature)) old.Temperature = log.Temperature;
                if (!double.IsNaN(log.Moisture)) old.Moisture = log.Moisture;
                if (log.Battery > 0) old.Battery = log.Battery;
                // The timestamp is refreshed on every merge. A 0xFE95 packet with an unrecognised
                // event type still yields a log of NaN and -1, so only the time changes.
                old.Timestamp = DateTime.Now; // Ενημέρωση timestamp
                return old;
            });

            // Log για να πιστοποιήσουμε ότι η κλάση τροφοδοτεί το Service
            System.Diagnostics.Debug.WriteLine($"[BleCallback] Triggered event for: {finalLog.Mac}");

            // Αποστολή στον SensorService (ο οποίος θα τον δώσει στο SensorManager/Dashboard)
            OnSensorDetected?.Invoke(finalLog);
        }

        private SensorLog ParseXiaomi(byte[] data, string mac)
        {
            double temp = double.NaN;
            double hum = double.NaN;
            int batt = -1;

            // Όπως στο LYWSD03MMC (data[11] για τον τύπο event)
            switch (data[11])
            {
                // Values are little-endian 16-bit numbers in tenths, with the low byte at index
                // 14: bytes 0xE6, 0x00 give 230 / 10 = 23.0. Event types not listed here leave all
                // fields missing.
                case 0x04 when data.Length >= 16: // Temp
                    temp = ((data[15] << 8) | data[14]) / 10.0;
                    break;
                case 0x06 when data.Length >= 16: // Hum
                    hum = ((data[15] << 8) | data[14]) / 10.0;
                    break;
                case 0x0A: // Battery
                    batt = data[14];
                    break;
                case 0x0D when data.Length >= 18: // Combined Temp & Hum
                    temp = ((data[15] << 8) | data[14]) / 10.0;
                    // Treats the 16-bit value as signed: bytes 0xF6, 0xFF give 65526 / 10 =
                    // 6552.6, and subtracting 6553.6 gives -1.0.
                    if (temp > 600) temp -= 6553.6;
                    hum = ((data[17] << 8) | data[16]) / 10.0;
                    break;
            }

            return new SensorLog
            {
                Mac = "XI1:" + mac,
                Temperature = temp,
                Moisture = hum,
                Battery = batt
            };
        }

        private SensorLog ParseMinew(byte[] data, string mac)
        {
            int batt = data[2];
            // A big-endian value with 8 fractional bits: 0x17, 0x80 give 6016 / 256 = 23.5. Values
            // above 150 are read as negative, so 0xFF, 0x00 gives 255 - 256 = -1.0. No moisture is
            // set by this format.
            double val = ((data[3] << 8) | data[4]) / 256.0;
            if (val > 150) val -= 256;

            return new SensorLog
            {
                Mac = "ME9:" + mac,
                Temperature = val,
                Battery = batt
            };
        }

        private SensorLog ParseATC(byte[] data, string mac)
        {
            // Here the temperature is big-endian with the high byte at index 6, so 0x00, 0xE6
            // gives 23.0, and negatives use the same wrap as the combined 0xFE95 case. Humidity
            // and battery are single unsigned bytes.
            double temp = ((data[6] << 8) | data[7]) / 10.0;
            if (temp > 600) temp -= 6553.6;
            double hum = data[8];
            int batt = data[9];

            return new SensorLog
            {
                Mac = "ATC:" + mac,
                Temperature = temp,
                Moisture = hum,
                Battery = batt
            };
        }
    }
}
