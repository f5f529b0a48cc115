/*
 * Code-behind that takes its RecordingPageViewModel from dependency injection and, once loaded,
 * pads the action grid by the bottom safe-area inset before initializing the view model.
 */
using Solvotor.Core.Models;
using ObdaLia.Services;
using ObdaLia.ViewModels;
using Microsoft.Maui.Storage;

namespace ObdaLia.UI
{
    public partial class RecordingPage : ContentPage
    {
        private RecordingPageViewModel? _viewModel;
        public RecordingPage(RecordingPageViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
            this.Loaded += RecordingPage_Loaded;
        }
        private void RecordingPage_Loaded(object? sender, EventArgs e)
        {
            // The task is started without awaiting, so the Loaded handler returns immediately
            // while loading continues.
            _ = LoadDataAsync();
        }
        private async Task LoadDataAsync()
        {
            double bottomInset = this.SafeAreaInsets().Bottom;

            if (bottomInset > 0)
            {
                ActionGrid.Padding = new Thickness(0, 0, 0, bottomInset);
            }
            await _viewModel.InitializeAsync();
        }
    }
}
