// Stand-in for the Solvotor sensor API (not the real server): a small in-memory replacement
// for the endpoints the ObdaLia app calls (login, devices, sync upload, status page, Android
// update check and APK downloads). Customers, users, devices and the Android version come from
// a JSON data file; the logged-in device ids are kept in logins.json beside it, uploaded readings in memory only.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Solvotor.Core.Models;

namespace SensorApi
{
    public static class SensorApiServer
    {
        public static WebApplication Create(string dataFile, params string[] urls)
        {
            var store = new SensorStore(Path.GetFullPath(dataFile));
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = store.DataDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Logging.AddFilter(null, LogLevel.Warning);

            var app = builder.Build();
            foreach (var url in urls)
            {
                app.Urls.Add(url);
            }

            app.MapPost("/api/account/login", (LoginRequest request) => store.Login(request));
            app.MapGet("/api/account/devices/{customerId:int}", (int customerId) => store.GetDevices(customerId));
            app.MapPost("/api/Sync/upload", (DeviceSyncRequest request) => store.Upload(request));
            app.MapGet("/status.aspx", (HttpRequest request) => store.StatusPage(request));
            app.MapGet("/api/Account/androidversion", (HttpRequest request) => store.AndroidVersion(request));
            app.MapMethods("/downloads/{file}", new[] { HttpMethods.Get, HttpMethods.Head }, (string file) => store.Download(file));
            return app;
        }
    }

    internal sealed class SensorStore
    {
        private static readonly string[] _measurementNames = { "", "Θερμοκρασία", "Υγρασία", "Θέση" };
        private readonly SensorData _data;
        private readonly string _downloadsDirectory;
        private readonly FileExtensionContentTypeProvider _contentTypes = new();
        private readonly string _loginsFile;
        private readonly Dictionary<string, int> _loggedInDevices = new();
        private readonly Dictionary<int, List<SensorDataPoint>> _readings = new();
        private readonly object _lock = new();

        public SensorStore(string dataFile)
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            _data = JsonSerializer.Deserialize<SensorData>(File.ReadAllText(dataFile), options)
                ?? throw new InvalidDataException($"Empty data file: {dataFile}");
            DataDirectory = Path.GetDirectoryName(dataFile)!;
            _downloadsDirectory = Path.Combine(DataDirectory, "downloads");
            _contentTypes.Mappings[".apk"] = "application/vnd.android.package-archive";
            _loginsFile = Path.Combine(DataDirectory, "logins.json");
            if (File.Exists(_loginsFile))
            {
                _loggedInDevices = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_loginsFile)) ?? new();
            }
        }

        public string DataDirectory { get; }

        public IResult Login(LoginRequest request)
        {
            var user = _data.Users.FirstOrDefault(u => string.Equals(u.UserName, request.Username, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != request.Password)
            {
                return Results.Unauthorized();
            }
            if (!user.Active)
            {
                return Results.Ok(new LoginResponse { Status = 1, UserID = user.UserId, CustomerId = user.CustomerId });
            }
            if (!string.IsNullOrEmpty(request.DeviceID))
            {
                lock (_lock)
                {
                    _loggedInDevices[request.DeviceID] = user.CustomerId;
                    File.WriteAllText(_loginsFile, JsonSerializer.Serialize(_loggedInDevices));
                }
            }
            var response = new LoginResponse
            {
                Status = 0,
                CompanyName = FindCustomer(user.CustomerId)?.Name ?? "",
                CustomerId = user.CustomerId,
                UserID = user.UserId
            };
            response.AdditionalInfo[EnLoginResponseAdditionalInfo.AllowGPS.ToString()] = user.AllowGps ? "1" : "0";
            return Results.Ok(response);
        }

        public IResult GetDevices(int customerId)
        {
            return Results.Ok(DevicesOf(customerId).Select(d => new DeviceInfoDto { Mac = d.Mac, Description = d.Description }).ToList());
        }

        public IResult Upload(DeviceSyncRequest request)
        {
            if (request.DataPoints == null || request.DataPoints.Count == 0)
            {
                return Results.BadRequest(new { error = "No data points." });
            }
            lock (_lock)
            {
                if (request.DeviceId == null || !_loggedInDevices.TryGetValue(request.DeviceId, out var customerId))
                {
                    return Results.BadRequest(new { error = "Unknown device id." });
                }
                if (!_readings.TryGetValue(customerId, out var list))
                {
                    _readings[customerId] = list = new List<SensorDataPoint>();
                }
                list.AddRange(request.DataPoints.Where(p => p != null));
            }
            return Results.Ok(new { received = request.DataPoints.Count });
        }

        public IResult StatusPage(HttpRequest request)
        {
            var customer = int.TryParse(request.Query["TransID"], out var customerId) ? FindCustomer(customerId) : null;
            if (customer == null)
            {
                return Results.NotFound();
            }
            List<SensorDataPoint> readings;
            lock (_lock)
            {
                readings = _readings.TryGetValue(customerId, out var list) ? list.ToList() : new List<SensorDataPoint>();
            }

            var self = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString}";
            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang=\"el\"><head><meta charset=\"utf-8\"><title>Κατάσταση αισθητήρων</title></head><body>");
            html.AppendLine("<div id=\"head_dHead\">");
            html.AppendLine($"<h1>{Encode(customer.Name)}</h1>");
            html.AppendLine("<p><a href=\"https://www.solvotor.example/\">Solvotor</a></p>");
            html.AppendLine($"<p><a href=\"{Encode(self)}\">Ανανέωση</a></p>");
            html.AppendLine("</div>");
            html.AppendLine("<div id=\"content\">");
            foreach (var device in DevicesOf(customerId))
            {
                html.AppendLine("<div class=\"device\">");
                html.AppendLine($"<h2>{Encode(device.Description)}</h2>");
                html.AppendLine($"<p>MAC: {Encode(device.Mac)}</p>");
                var latest = readings
                    .Where(r => string.Equals(r.Mac, device.Mac, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => r.MeasurementTypeId)
                    .OrderBy(g => g.Key)
                    .Select(g => g.MaxBy(r => r.Timestamp)!)
                    .ToList();
                foreach (var reading in latest)
                {
                    var name = reading.MeasurementTypeId > 0 && reading.MeasurementTypeId < _measurementNames.Length
                        ? _measurementNames[reading.MeasurementTypeId]
                        : $"Μέτρηση {reading.MeasurementTypeId}";
                    var time = reading.Timestamp.ToString("dd'/'MM'/'yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    html.AppendLine($"<p>{Encode(name)}: {Encode(reading.Value)} ({time})</p>");
                }
                if (latest.Count == 0)
                {
                    html.AppendLine("<p>Χωρίς μετρήσεις</p>");
                }
                html.AppendLine("</div>");
            }
            html.AppendLine("</div>");
            html.AppendLine("<div id=\"head_dFooter\"><p>Solvotor – παρακολούθηση αισθητήρων</p></div>");
            html.AppendLine("</body></html>");
            return Results.Content(html.ToString(), "text/html; charset=utf-8", Encoding.UTF8);
        }

        public IResult AndroidVersion(HttpRequest request)
        {
            var android = _data.Android;
            var url = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(android.ApkFile)}";
            return Results.Ok(new { version = android.Version, url, mandatory = android.Mandatory });
        }

        public IResult Download(string file)
        {
            var path = Path.Combine(_downloadsDirectory, file);
            if (file != Path.GetFileName(file) || file.StartsWith('.') || !File.Exists(path))
            {
                return Results.NotFound();
            }
            if (!_contentTypes.TryGetContentType(file, out var contentType))
            {
                contentType = "application/octet-stream";
            }
            return Results.File(path, contentType, enableRangeProcessing: true);
        }

        private CustomerData? FindCustomer(int customerId)
        {
            return _data.Customers.FirstOrDefault(c => c.Id == customerId);
        }

        private IEnumerable<DeviceData> DevicesOf(int customerId)
        {
            return _data.Devices.Where(d => d.CustomerId == customerId);
        }

        private static string Encode(string? value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }
    }

    internal sealed record SensorData(List<CustomerData> Customers, List<UserData> Users, List<DeviceData> Devices, AndroidData Android);

    internal sealed record CustomerData(int Id, string Name);

    internal sealed record UserData(string UserName, string Password, int UserId, int CustomerId, bool Active, bool AllowGps);

    internal sealed record DeviceData(int CustomerId, string Mac, string Description);

    internal sealed record AndroidData(string Version, string ApkFile, bool Mandatory);
}
