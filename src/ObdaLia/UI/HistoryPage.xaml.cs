/*
 * Code-behind that inflates the history page and binds it to a HistoryPageViewModel it creates
 * itself rather than taking one from dependency injection.
 */
using ObdaLia.Services;
using ObdaLia.ViewModels;

namespace ObdaLia.UI;

public partial class HistoryPage : ContentPage
{
    private readonly LocalDbService _dbService = new();
	public HistoryPage()
	{
		InitializeComponent();
		// Add ViewModel with QueryProperty="SensorMac" to page
		var vm = new HistoryPageViewModel();
		BindingContext = vm;

		this.Loaded += async (_, __) => await OnPageLoadedAsync();
	}
	async Task OnPageLoadedAsync()
    {
        double bottomInset = this.SafeAreaInsets().Bottom;
    }
}
