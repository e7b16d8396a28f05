/*
 * Code-behind for a filter panel whose handlers act on a seller autocomplete box declared in
 * markup, toggling its dropdown or clearing its text, and whose third handler resolves the dialog
 * service from the application's service provider to show a demo notice.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Data.Converters;
using Microsoft.Extensions.DependencyInjection;
using System;
using Pridedor;
using Pridedor.Models;
using Pridedor.Services;
using Pridedor.ViewModels;

namespace Pridedor.Views
{
    public partial class FilterView : UserControl
    {
        public FilterView()
        {
            InitializeComponent();
        }

        private void DropdownButton_Click(object? sender, RoutedEventArgs e)
        {
            if (SellerAutoCompleteBox != null)
            {
                // When closed, the box is focused and then opened; when open, it is closed, so
                // repeated clicks toggle it.
                if (!SellerAutoCompleteBox.IsDropDownOpen)
                {
                    SellerAutoCompleteBox.Focus();
                    SellerAutoCompleteBox.IsDropDownOpen = true;
                }
                else
                {
                    SellerAutoCompleteBox.IsDropDownOpen = false;
                }
            }
        }

        private void ClearButton_Click(object? sender, RoutedEventArgs e)
        {
            if (SellerAutoCompleteBox != null)
            {
                SellerAutoCompleteBox.Text = string.Empty;
            }
        }

        private async void ShowDemoDialog_Click(object? sender, RoutedEventArgs e)
        {
            // GetRequiredService throws if the dialog service is unregistered, and in this async
            // void handler that exception reaches the UI thread.
            var dialogService = ((App)Avalonia.Application.Current!).Services.GetRequiredService<DialogService>();
            await dialogService.ShowDemoAsync("Program umożliwia wyłącznie odczyt faktur wystawionych w ciągu ostatnich 7 dni.");
        }
    }
}
