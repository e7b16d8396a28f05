/*
 * Lets the user edit an invoice's lines through a CreateInvoiceViewModel, with the window sized
 * and centred to fit the screen it is on. When the view model raises InvoiceCreated, the window
 * opens a modal SendInvoiceWindow and moves itself off screen until that dialog returns. While the
 * window is hidden, position and window-state changes queue HideOffScreen again, up to a fixed
 * number of attempts, to keep it out of sight. A successful send closes this window with the
 * invoice as its result; any other outcome puts the window back where it was. Warehouse items and
 * seller data are edited in dialogs opened on top of it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pridedor.ViewModels;
using Pridedor.ViewModels.InvoiceCreation;
using Pridedor.Services;
using KSeFLibrary;
using Pridedor.Models;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace Pridedor.Views;

public partial class CreateInvoiceWindow : Window
{
    /// <summary>
    /// Caps how many times HideOffScreen moves the window during one send, so a window manager that
    /// keeps moving it back cannot start an endless loop of queued moves.
    /// </summary>
    private const int MaxHideAttempts = 10;
    private CreateInvoiceViewModel _viewModel = null!;
    private bool _isHiddenForSend;
    private int _hideAttempts;
    /// <summary>
    /// Physical pixel point far outside any working area; the window counts as hidden only when it
    /// sits exactly here in the Normal state.
    /// </summary>
    private static readonly PixelPoint OffScreenPosition = new(-32000, -32000);

    public CreateInvoiceWindow()
    {
        InitializeComponent();
        // The order must match the column order of LinesGrid. The loop assigns each of the seven
        // templates by index, so every one of the first seven columns must be a
        // DataGridTemplateColumn or the cast throws.
        IDataTemplate[] cellTemplates = [CreateNameEditorTemplate(), CreateQuantityEditorTemplate(), CreateUnitEditorTemplate(),
            CreateUnitPriceEditorTemplate(), CreateGtuEditorTemplate(), CreateVatRateEditorTemplate(), CreateRemoveLineButtonTemplate()];
        for (var i = 0; i < cellTemplates.Length; i++)
            ((DataGridTemplateColumn)LinesGrid.Columns[i]).CellTemplate = cellTemplates[i];

        PositionChanged += OnPositionChanged;

        var screen = Screens.Primary;
        if (screen is not null)
        {
            // WorkingArea is in physical pixels and dividing by Scaling gives layout units. For
            // example, a width of 1920 at scaling 1.5 gives 1280, minus 40 is 1240.
            MaxWidth = screen.WorkingArea.Width / screen.Scaling - 40;
            MaxHeight = screen.WorkingArea.Height / screen.Scaling - 60;
            // Minimums are lowered to the new maximums so that Min never exceeds Max.
            MinWidth = Math.Min(MinWidth, MaxWidth);
            MinHeight = Math.Min(MinHeight, MaxHeight);

            if (Width > MaxWidth) Width = MaxWidth;
        }
    }

    public CreateInvoiceWindow(CreateInvoiceViewModel viewModel) : this()
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _viewModel.InvoiceCreated += ViewModel_InvoiceCreated;
        DataContext = _viewModel;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        FitToScreen();
    }

    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;

        double scaling = screen.Scaling;

        // Window chrome (title bar, borders) outside of client rect
        double chromeH = Math.Max(0, (FrameSize?.Height ?? ClientSize.Height) - ClientSize.Height);
        double chromeW = Math.Max(0, (FrameSize?.Width ?? ClientSize.Width) - ClientSize.Width);

        // Max(1, …) keeps the limits positive even if the chrome is larger than the working area.
        double maxH = Math.Max(1, screen.WorkingArea.Height / scaling - chromeH);
        double maxW = Math.Max(1, screen.WorkingArea.Width / scaling - chromeW);

        MinHeight = Math.Min(MinHeight, maxH);
        MinWidth = Math.Min(MinWidth, maxW);
        MaxHeight = maxH;
        MaxWidth = maxW;

        double height = Math.Min(ClientSize.Height, maxH);
        double width = Math.Min(ClientSize.Width, maxW);

        // Manual sizing is switched on only when the window has to shrink; otherwise the existing
        // SizeToContent mode is kept.
        if (height < ClientSize.Height || width < ClientSize.Width)
        {
            SizeToContent = SizeToContent.Manual;
            Width = width;
            Height = height;
        }

        // Centring is done in physical pixels. For example, a client width of 1000 with no chrome
        // at scaling 1.25 is 1250 px, and on a 1920-wide area at X 0 this gives x = 335. Max(0, …)
        // pins an oversized window to the top-left corner.
        int outerWidth = (int)Math.Round((width + chromeW) * scaling);
        int outerHeight = (int)Math.Round((height + chromeH) * scaling);
        int x = screen.WorkingArea.X + Math.Max(0, (screen.WorkingArea.Width - outerWidth) / 2);
        int y = screen.WorkingArea.Y + Math.Max(0, (screen.WorkingArea.Height - outerHeight) / 2);
        Position = new PixelPoint(x, y);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.InvoiceCreated -= ViewModel_InvoiceCreated;
        }

        base.OnClosed(e);
    }

    private async void ViewModel_InvoiceCreated(object? sender, EventArgs e)
    {
        // Proceeds only when both the invoice and its draft exist and the application exposes its
        // service provider.
        if (_viewModel is not
            {
                CreatedInvoice: { } invoice,
                CreatedDraft: { } draft
            }
            || Application.Current is not App { Services: { } services })
        {
            return;
        }

        var sendViewModel = new SendInvoiceViewModel(
            services.GetRequiredService<KSeFLibrary.KSeFLibrary>(),
            services.GetRequiredService<DialogService>(),
            services.GetRequiredService<CredentialService>(),
            services.GetRequiredService<SentInvoiceStore>(),
            services.GetRequiredService<InvoiceInfoService>(),
            invoice,
            draft);

        var window = new SendInvoiceWindow(sendViewModel)
        {
            ShowInTaskbar = false
        };

        // If a send dialog is already open, the newly built window is dropped without being shown.
        if (_isHiddenForSend)
        {
            return;
        }

        // Saved before hiding so that a send that is cancelled or fails can put the window back.
        var originalState = WindowState;
        var originalPosition = Position;
        var isSent = false;

        try
        {
            // The dialog is started before the flag is set and the owner is moved. The awaited
            // task yields the dialog's bool result.
            var sendTask = window.ShowDialog<bool>(this);
            _isHiddenForSend = true;
            _hideAttempts = 0;
            HideOffScreen();

            isSent = await sendTask;
        }
        finally
        {
            // Cleared first so that restoring Position below does not trigger another hide through
            // OnPositionChanged.
            _isHiddenForSend = false;

            if (isSent)
            {
                // Passes the invoice as the result to any caller awaiting this window's
                // ShowDialog.
                Close(invoice);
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
        // The move is queued on the UI thread rather than made inside the current change
        // notification.
        if (!_isHiddenForSend || (WindowState == WindowState.Normal && Position == OffScreenPosition))
        {
            return;
        }

        Dispatcher.UIThread.Post(HideOffScreen);
    }

    private void HideOffScreen()
    {
        // The counter is reset to 0 each time a send starts, so at most MaxHideAttempts moves
        // happen per send.
        if (!_isHiddenForSend || _hideAttempts >= MaxHideAttempts)
        {
            return;
        }

        if (WindowState == WindowState.Normal && Position == OffScreenPosition)
        {
            return;
        }

        _hideAttempts++;

        // The hidden check requires the Normal state, so the state is reset before the window is
        // moved.
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        Position = OffScreenPosition;
    }

    private void RemoveLineButton_Click(object? sender, RoutedEventArgs e)
    {
        // Each remove button takes its row's line view model as its DataContext.
        if (sender is Button { DataContext: InvoiceLineEditorViewModel line } &&
            DataContext is CreateInvoiceViewModel viewModel)
        {
            viewModel.RemoveLine(line);
        }
    }

    private async void WarehouseItemsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is not App { Services: { } services })
        {
            return;
        }

        var viewModel = services.GetRequiredService<WarehouseItemsViewModel>();
        var window = new WarehouseItemsWindow(viewModel) { ShowInTaskbar = false };

        // The overlay is shown for the whole time the dialog is open and is removed in finally,
        // even if showing the error throws.
        DimOverlay.IsVisible = true;
        try
        {
            var selectedItem = await window.ShowDialog<WarehouseItem?>(this);
            if (selectedItem is not null && _viewModel is not null)
            {
                if (!_viewModel.TryAddWarehouseItem(selectedItem, out var errorMessage))
                {
                    var dialogService = services.GetRequiredService<DialogService>();
                    await dialogService.ShowErrorAsync(errorMessage!, "");
                }
            }
        }
        finally
        {
            DimOverlay.IsVisible = false;
        }
    }

    private async void ShowSellerDataWindow_Click(object? sender, RoutedEventArgs e)
    {
        var window = new SellerDataWindow();
        // Seller data is shown modally only when the top level is a Window; otherwise it opens
        // non-modally and the seller message is not refreshed.
        var toplevel = TopLevel.GetTopLevel(this);

        if (toplevel is Window owner)
        {
            await window.ShowDialog(owner);
            // The seller data may have changed, so the missing-fields note is worked out again.
            if (_viewModel is not null) _viewModel.SellerErrorMessage = _viewModel.MissingSellerFields;
        }
        else
        {
            window.Show();
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Closes without a result, so a caller awaiting this window gets the default value.
        Close();
    }
}
