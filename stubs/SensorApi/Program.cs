using SensorApi;

var url = "http://127.0.0.1:5080";
var dataFile = Path.Combine(AppContext.BaseDirectory, "sensorapi.json");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--urls")
    {
        url = args[++i];
    }
    else if (args[i] == "--data")
    {
        dataFile = args[++i];
    }
}

var app = SensorApiServer.Create(dataFile, url.Split(';', StringSplitOptions.RemoveEmptyEntries));
app.Run();
