/*
 * Wraps the app's HTTP calls to its backend: login, upload of sensor readings, and the device list
 * for a customer. All calls share one HttpClient with a base address and a 30-second timeout. Each
 * method writes failures to the debug output and turns them into null or false, so callers never
 * see an exception.
 */
using Solvotor.Core.Models;
using System.Net.Http.Json;

namespace ObdaLia.Services
{
    public class ApiService
    {
        /// <summary>
        /// Created once per ApiService and reused for every call. Relative paths below resolve
        /// against Globals.BaseUrl, whose last segment is dropped unless it ends with a slash.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiService()
        {
            _httpClient = new HttpClient();
            _httpClient.BaseAddress = new Uri(Globals.BaseUrl);
            // A call that runs past 30 seconds is cancelled with an exception, which each method's
            // catch turns into null or false.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<LoginResponse?> LoginAsync(LoginRequest iLogin)
        {
            try
            {
                // The body is serialized with the web defaults of System.Net.Http.Json. A
                // non-success status and an exception both end in null, so callers cannot tell a
                // rejected login from a network error.
                var response = await _httpClient.PostAsJsonAsync("api/account/login", iLogin);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<LoginResponse>();
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    System.Diagnostics.Debug.WriteLine($"Login Failed: {error}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Login Exception: {ex.Message}");
            }
            return null;
        }
        public async Task<bool> SyncSensorDataAsync(DeviceSyncRequest syncRequest)
        {
            try
            {
                // Empty uploads are refused locally and reported as a failure, without sending a
                // request.
                if (syncRequest == null || syncRequest.DataPoints == null || syncRequest.DataPoints.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("SyncSensorDataAsync: Request is null or has no data points");
                    return false;
                }

                // Προετοιμασία JSON με συγκεκριμένες ρυθμίσεις για .NET API
                var jsonOptions = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                    WriteIndented = false
                };
                
                // The server receives camelCase property names, as set in the options above.
                var json = System.Text.Json.JsonSerializer.Serialize(syncRequest, jsonOptions);
                
                // Log για debugging
                System.Diagnostics.Debug.WriteLine($"Sync Upload - DeviceId: {syncRequest.DeviceId}, DataPoints: {syncRequest.DataPoints.Count}");
                // Math.Min keeps Substring in range when the JSON is shorter than 200 characters.
                System.Diagnostics.Debug.WriteLine($"JSON: {json.Substring(0, Math.Min(200, json.Length))}...");

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // These headers live on the shared client, so they also apply to later calls.
                // Clearing first keeps exactly one JSON Accept value no matter how often this
                // runs.
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // Προσθέτει μόνο το User-Agent (αφού πρώτα ελέγξει ότι δεν υπάρχει)
                if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    // Thanks to the check above, this is added only once for the client's
                    // lifetime.
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "EstiaApp/1.0 (Android)");
                }
                var response = await _httpClient.PostAsync("api/Sync/upload", content);

                // Only a 2xx status counts as uploaded, and SyncService marks points as sent only
                // when this returns true.
                if (response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Debug.WriteLine("Sync Upload Success!");
                    return true;
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    System.Diagnostics.Debug.WriteLine($"Sync Failed ({response.StatusCode}): {error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Sync Exception: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack Trace: {ex.StackTrace}");
                return false;
            }
        }
        /// <summary>
        /// Returns null on an exception or a non-success status, while an empty list means the
        /// server returned no devices.
        /// </summary>
        public async Task<List<DeviceInfoDto>?> GetDevicesAsync(int customerId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/account/devices/{customerId}");
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<List<DeviceInfoDto>>();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"GetDevices Exception: {ex.Message}");
            }
            return null;
        }
        private HttpClientHandler GetInsecureHandler()
        {
            return new HttpClientHandler();
        }
    }
}
