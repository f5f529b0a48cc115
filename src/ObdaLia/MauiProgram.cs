/*
 * Builds the MAUI app: registers App and two OpenSans fonts, then adds the database, API and sync
 * services plus the recording view model and page to dependency injection as singletons.
 */
using Microsoft.Extensions.Logging;
using ObdaLia.Services;
using ObdaLia.ViewModels;
using ObdaLia.UI;

namespace ObdaLia;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // Εγγραφή Services
        builder.Services.AddSingleton<LocalDbService>();
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<SyncService>();

        // Εγγραφή ViewModels και Pages
        builder.Services.AddSingleton<RecordingPageViewModel>();
        // Being a singleton, one RecordingPage and one RecordingPageViewModel instance are shared
        // for every resolution.
        builder.Services.AddSingleton<RecordingPage>();

        return builder.Build();
    }
}
