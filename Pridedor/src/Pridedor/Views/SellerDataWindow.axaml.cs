/*
 * Shows the seller data view, taking its view model from the app's service container and closing
 * whenever that view model raises CloseRequested.
 */
using Avalonia.Controls;
using Pridedor.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Pridedor.Views
{
    public partial class SellerDataWindow : Window
    {
        public SellerDataWindow()
        {
            InitializeComponent();

            // Without a current App whose Services is set, the window stays open with no
            // DataContext and no close handler.
            if (Avalonia.Application.Current is App app && app.Services is not null)
            {
                var vm = app.Services.GetRequiredService<SellerDataViewModel>();
                vm.CloseRequested += (_, _) => Close();
                DataContext = vm;
            }
        }
    }
}
