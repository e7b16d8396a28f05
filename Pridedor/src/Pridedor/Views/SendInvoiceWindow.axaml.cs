/*
 * Hosts a send-invoice view model in a window that starts sending as soon as it opens and closes
 * only when the view model asks. A close started by the user is cancelled and passed to the view
 * model's close command. The view model's back, finished and next events close the window with a
 * result of false, true and true. These handlers are detached once the window has closed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Pridedor.ViewModels.InvoiceCreation;

namespace Pridedor.Views;

public partial class SendInvoiceWindow : Window
{
    private readonly SendInvoiceViewModel _viewModel;
    /// <summary>
    /// Marks a close as coming from the view model, so OnClosing lets it through.
    /// </summary>
    private bool _closeRequestedByViewModel;

    /// <summary>
    /// With this constructor alone, _viewModel stays null and the open, closing and closed
    /// overrides skip all view-model work.
    /// </summary>
    public SendInvoiceWindow()
    {
        InitializeComponent();
    }

    public SendInvoiceWindow(SendInvoiceViewModel viewModel)
        : this()
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _viewModel.BackRequested += ViewModel_BackRequested;
        _viewModel.Finished += ViewModel_Finished;
        _viewModel.NextRequested += ViewModel_NextRequested;
        DataContext = _viewModel;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Sends only if the command exists and can currently run.
        if (_viewModel?.SendCommand?.CanExecute(null) == true)
        {
            _viewModel.SendCommand.Execute(null);
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_closeRequestedByViewModel && _viewModel != null)
        {
            e.Cancel = true;
            _viewModel.CloseCommand.Execute(null);
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.BackRequested -= ViewModel_BackRequested;
            _viewModel.Finished -= ViewModel_Finished;
            _viewModel.NextRequested -= ViewModel_NextRequested;
        }
        base.OnClosed(e);
    }

    private void ViewModel_BackRequested(object? sender, EventArgs e) => CloseFromViewModel(false);
    private void ViewModel_Finished(object? sender, EventArgs e) => CloseFromViewModel(true);
    private void ViewModel_NextRequested(object? sender, EventArgs e) => CloseFromViewModel(true);

    private void CloseFromViewModel(bool isSent)
    {
        // This must be set before calling Close; otherwise OnClosing would cancel the close and
        // call CloseCommand again.
        _closeRequestedByViewModel = true;
        Close(isSent);
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press drags the window by this border.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
