/*
 * Avalonia dialog that edits a warehouse item through its view model, returning the saved item as
 * the dialog result, or null when cancelled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pridedor.Models;
using Pridedor.ViewModels;

namespace Pridedor.Views;

public partial class WarehouseItemEditorWindow : Window
{
    public WarehouseItemEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model becomes the DataContext that the save handler reads.
    /// </summary>
    public WarehouseItemEditorWindow(WarehouseItemEditorViewModel viewModel)
        : this()
    {
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // If TrySave fails or leaves SavedItem null, the window stays open.
        if (DataContext is WarehouseItemEditorViewModel viewModel &&
            viewModel.TrySave() &&
            viewModel.SavedItem is { } savedItem)
        {
            Close(savedItem);
        }
    }
}
