/*
 * Returns the window's system-bar insets in device-independent units by dividing each pixel inset
 * by the display density, or zero on every side when there is no activity or no insets.
 */
using Android.Views;

namespace ObdaLia;

public static class PageExtensions
{
    // Τα περιθώρια των γραμμών συστήματος του παραθύρου, σε μονάδες ανεξάρτητες της συσκευής
    public static Thickness SafeAreaInsets(this Page page)
    {
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        var insets = activity?.Window?.DecorView.RootWindowInsets?.GetInsets(WindowInsets.Type.SystemBars());
        if (activity == null || insets == null)
        {
            return new Thickness(0);
        }

        double density = activity.Resources!.DisplayMetrics!.Density;
        // At density 2.75, a 66 px top inset gives 24.
        return new Thickness(insets.Left / density, insets.Top / density, insets.Right / density, insets.Bottom / density);
    }
}
