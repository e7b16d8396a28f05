/*
 * Hosts the correction-creation form and what happens once the view model reports a finished
 * correction. A send dialog opens. This window is parked off-screen until the dialog returns, then
 * either closes after a successful send or returns to its earlier position and state. While
 * parked, any position or window-state change posts a re-hide, up to a fixed number of attempts
 * per send. A warehouse-item picker is also offered behind a dim overlay, and a chosen item the
 * view model rejects is reported in an error dialog.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.ViewModels.InvoiceCreation;
using KSeFLibrary;
using Pridedor.Services;

namespace Pridedor.Views;

/// <summary>
/// Kreator korekt.
/// </summary>
public partial class CorrectionCreationWindow : Window
{
    /// <summary>
    /// Caps the re-park moves in one send so that something repeatedly moving the window cannot
    /// keep posting re-hides forever; the counter is reset before each send.
    /// </summary>
    private const int MaxHideAttempts = 10;
    private readonly CorrectionCreationViewModel _viewModel;
    private bool _isHiddenForSend;
    private int _hideAttempts;

    public CorrectionCreationWindow()
    {
        InitializeComponent();
        PositionChanged += OnPositionChanged;

        var screen = Screens.Primary;
        if (screen != null)
        {
            // The working area is in physical pixels, so dividing by Scaling gives window units,
            // e.g. 1920 px at scaling 1.5 is 1280, minus 40 leaves 1240.
            MaxWidth = screen.WorkingArea.Width / screen.Scaling - 40;
            MaxHeight = screen.WorkingArea.Height / screen.Scaling - 60;
            if (Width > MaxWidth) Width = MaxWidth;
        }
    }

    public CorrectionCreationWindow(CorrectionCreationViewModel viewModel) : this()
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Unsubscribed again in OnClosed.
        _viewModel.CorrectionCreated += ViewModel_CorrectionCreated;
        DataContext = _viewModel;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.CorrectionCreated -= ViewModel_CorrectionCreated;
        }

        base.OnClosed(e);
    }

    private async void ViewModel_CorrectionCreated(object? sender, EventArgs e)
    {
        // Returns early when there is no correction or no service container, and while a send
        // dialog is already open, so a repeated event cannot stack a second dialog.
        if (_viewModel?.CreatedCorrection is not { } correction
            || (Application.Current as App)?.Services is not { } services
            || _isHiddenForSend)
            return;

        var sendViewModel = new SendInvoiceViewModel(
            services.GetRequiredService<KSeFLibrary.KSeFLibrary>(),
            services.GetRequiredService<DialogService>(),
            services.GetRequiredService<CredentialService>(),
            services.GetRequiredService<SentInvoiceStore>(),
            services.GetRequiredService<InvoiceInfoService>(),
            correction, canGoBackToEdit: true);

        var window = new SendInvoiceWindow(sendViewModel)
        {
            ShowInTaskbar = false
        };

        // Captured before hiding so that a send that returns false puts the window back where it
        // was.
        var originalState = WindowState;
        var originalPosition = Position;

        bool isSent = false;
        try
        {
            // The dialog is started before this window is moved away, and the hide flag is set
            // only after that call.
            var sendTask = window.ShowDialog<bool>(this);
            _isHiddenForSend = true;
            _hideAttempts = 0;
            HideOffScreen();
            isSent = await sendTask;
        }
        finally
        {
            // Cleared before the position is restored so the restore does not trigger another
            // re-park through OnPositionChanged.
            _isHiddenForSend = false;

            if (isSent)
            {
                Close(true);
            }
            else
            {
                Position = originalPosition;
                WindowState = originalState;
            }
        }
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        EnsureHiddenForSend();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == WindowStateProperty)
        {
            EnsureHiddenForSend();
        }
    }

    private void EnsureHiddenForSend()
    {
        if (_isHiddenForSend
            && (WindowState != WindowState.Normal || Position != OffScreenPosition))
        {
            // Posted rather than run inline, so the move happens after the current change
            // notification has finished.
            Dispatcher.UIThread.Post(HideOffScreen);
        }
    }

    private void HideOffScreen()
    {
        if (!_isHiddenForSend || _hideAttempts >= MaxHideAttempts)
            return;

        if (WindowState == WindowState.Normal && Position == OffScreenPosition)
        {
            return;
        }

        // Counted only when a move is actually needed, so a window that is already parked uses no
        // attempts.
        _hideAttempts++;

        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        Position = OffScreenPosition;
    }

    /// <summary>
    /// Used both as the parking point and to check whether the window is still parked.
    /// </summary>
    private static readonly PixelPoint OffScreenPosition = new(-32000, -32000);

    private async void WarehouseItemsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Application.Current is not App app || app.Services is not { } services)
            return;

        var viewModel = services.GetRequiredService<Pridedor.ViewModels.WarehouseItemsViewModel>();
        var window = new WarehouseItemsWindow(viewModel) { ShowInTaskbar = false };

        DimOverlay.IsVisible = true;
        try
        {
            var selectedItem = await window.ShowDialog<Pridedor.Models.WarehouseItem?>(this);
            // A null result means the picker closed without a selection, so nothing is added.
            if (selectedItem != null && _viewModel != null && !_viewModel.TryAddWarehouseItem(selectedItem, out var errorMessage))
            {
                var dialogService = services.GetRequiredService<DialogService>();
                await dialogService.ShowErrorAsync(errorMessage, "");
            }
        }
        finally
        {
            // In finally, so the overlay clears even if the picker or the error dialog throws.
            DimOverlay.IsVisible = false;
        }
    }
}
