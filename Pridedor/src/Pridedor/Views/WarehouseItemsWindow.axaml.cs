/*
 * Shows the warehouse item list and can act as a picker: closing returns either the row's item
 * chosen for an invoice or null. Add and edit open the item editor as a modal dialog with the dim
 * overlay shown, and reload the view model only when the editor returns a saved item. Delete asks
 * for confirmation first and only then calls the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pridedor.ViewModels;

namespace Pridedor.Views;

public partial class WarehouseItemsWindow : Window
{
    public WarehouseItemsWindow()
    {
        InitializeComponent();
    }

    public WarehouseItemsWindow(WarehouseItemsViewModel viewModel)
        : this()
    {
        // Most handlers check that DataContext is a WarehouseItemsViewModel and do nothing when it
        // is not.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private async void AddItemButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenEditorAsync(null);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // A null result tells whoever awaits this window that no item was chosen.
        Close(null);
    }

    private void AddToInvoiceButton_Click(object? sender, RoutedEventArgs e)
    {
        // Each row's button carries that row's WarehouseItem as its DataContext.
        if (sender is Button { DataContext: Models.WarehouseItem item })
        {
            Close(item);
        }
    }

    private async void EditItemButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: Models.WarehouseItem item })
        {
            DimOverlay.IsVisible = true;
            try
            {
                await OpenEditorAsync(item);
            }
            finally
            {
                DimOverlay.IsVisible = false;
            }
        }
    }

    private async void DeleteItemButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: Models.WarehouseItem item } &&
            DataContext is WarehouseItemsViewModel viewModel)
        {
            var confirmation = new ConfirmationWindow(
                "Usuń towar",
                $"Czy na pewno chcesz usunąć towar „{item.Id}”?",
                "Usuń")
            {
                ShowInTaskbar = false
            };

            var confirmed = await confirmation.ShowDialog<bool>(this);

            // The item is deleted only when the confirmation dialog yields true.
            if (confirmed)
                viewModel.Delete(item);
        }
    }

    private async System.Threading.Tasks.Task OpenEditorAsync(Models.WarehouseItem? item)
    {
        if (DataContext is not WarehouseItemsViewModel viewModel)
        {
            return;
        }

        // A null item asks the view model for an editor for a new item.
        var editor = new WarehouseItemEditorWindow(viewModel.CreateEditor(item))
        {
            ShowInTaskbar = false
        };

        DimOverlay.IsVisible = true;
        try
        {
            var savedItem = await editor.ShowDialog<Models.WarehouseItem?>(this);
            // A null result means the editor closed without saving, so no reload is needed.
            if (savedItem is not null)
                viewModel.Reload();
        }
        finally
        {
            DimOverlay.IsVisible = false;
        }
    }
}
