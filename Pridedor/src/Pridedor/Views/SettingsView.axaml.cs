/*
 * Code-behind for a settings view with two click handlers: one shows an info message through a
 * DialogService taken from the app's service container, the other opens a seller data window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;

namespace Pridedor.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private async void ShowNipInformationDialog_Click(object? sender, RoutedEventArgs e)
        {
            // GetRequiredService throws if no DialogService is registered.
            var dialogService = ((App)Avalonia.Application.Current!).Services.GetRequiredService<Pridedor.Services.DialogService>();
            await dialogService.ShowInfoAsync("Licencja jest przypisana do jednego numeru NIP.");
        }

        private async void ShowSellerDataWindow_Click(object? sender, RoutedEventArgs e)
        {
            var window = new SellerDataWindow();
            var topLevel = TopLevel.GetTopLevel(this);

            // Modal only when the top level is a Window; otherwise, including a null top level,
            // the window opens non-modally.
            if (topLevel is Window owner)
            {
                await window.ShowDialog(owner);
            }
            else
            {
                window.Show();
            }
        }
    }
}
