/*
 * Code-behind for the main invoice window: it saves and restores the window's placement through
 * ConfigService, keeps a modeless settings window moving and centred with it, and opens the
 * invoice create, edit and send dialogs modally behind a dim overlay. Placement is restored in the
 * constructor, before the window is shown. OnOpened may then maximize an oversized window, record
 * the starting position and size, and subscribe to PositionChanged and SizeChanged. Those handlers
 * remember the last Normal-state bounds, so OnClosing can save restore bounds even while the
 * window is maximized. Grid rows get a PropertyChanged handler on load, removed on unload, which
 * toggles a "paid" style class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.ViewModels;
using Pridedor.ViewModels.InvoiceCreation;
using InvoiceRenderer.Models;
using Pridedor.Invoices;
using Pridedor.Models;
using Pridedor.Services;
using Task = System.Threading.Tasks.Task;

namespace Pridedor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null while no settings window exists; the window's Closed handler resets it so the next
    /// click creates a fresh one.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Last known position in any window state, used as the reference point for moving the settings
    /// window by the same delta.
    /// </summary>
    private PixelPoint _lastPosition;
    /// <summary>
    /// Position and size from the last time the window was in Normal state; these are saved instead
    /// of the maximized bounds.
    /// </summary>
    private PixelPoint _lastNormalPosition;
    private Size _lastNormalSize;
    private readonly ConfigService? _configService;
    /// <summary>
    /// Remembers, per loaded row, the item and handler attached to it, so UnloadingRow can detach
    /// exactly that handler.
    /// </summary>
    private readonly Dictionary<DataGridRow, (InvoiceSummaryWrapper item, PropertyChangedEventHandler handler)> _rowHandlers = new();

    public MainWindow()
    {
        InitializeComponent();
        var app = Avalonia.Application.Current as App;
        // Null when the application or its service provider is unavailable; placement is then
        // neither restored nor saved.
        _configService = app?.Services?.GetService<ConfigService>();
        RestoreWindowPlacement();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // If this maximizes the window, the Normal-state fields below are skipped and keep the
        // values set by RestoreWindowPlacement.
        FitToScreenWorkingArea();
        _lastPosition = Position;
        if (WindowState == WindowState.Normal)
        {
            _lastNormalPosition = Position;
            _lastNormalSize = Bounds.Size;
        }

        // Subscribed only after the initial values are recorded, so the first position delta is
        // measured from the opened position.
        PositionChanged += MainWindow_PositionChanged;
        SizeChanged += MainWindow_SizeChanged;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        SaveWindowPlacement();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        PositionChanged -= MainWindow_PositionChanged;
        SizeChanged -= MainWindow_SizeChanged;
        base.OnClosed(e);
    }

    private void RestoreWindowPlacement()
    {
        var config = _configService?.Config;
        if (config == null) return;

        // Size is applied only when both dimensions are stored and positive, and never below the
        // minimum; e.g. a stored width of 300 with MinWidth 800 gives 800.
        if (config.WindowWidth is { } width && width > 0 &&
            config.WindowHeight is { } height && height > 0)
        {
            Width = Math.Max(MinWidth, width);
            Height = Math.Max(MinHeight, height);
            _lastNormalSize = new Size(Width, Height);
        }

        if (config.WindowX is { } x && config.WindowY is { } y)
        {
            // Manual startup location makes the window use the explicit Position below rather than
            // a computed startup location.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(x, y);
            _lastNormalPosition = Position;
        }

        // Maximizing last means the size and position set above become the bounds the window
        // returns to when un-maximized.
        if (config.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    private void SaveWindowPlacement()
    {
        if (_configService == null) return;

        // When maximized or minimized, the current bounds are not the restore bounds, so the
        // remembered Normal values are stored instead.
        var position = WindowState == WindowState.Normal ? Position : _lastNormalPosition;
        var size = WindowState == WindowState.Normal ? Bounds.Size : _lastNormalSize;

        // A non-positive size leaves the existing config untouched.
        if (size.Width <= 0 || size.Height <= 0) return;

        // The record's with-expression builds a new config carrying only the placement fields
        // changed.
        _configService.Config = _configService.Config with
        {
            WindowX = position.X,
            WindowY = position.Y,
            WindowWidth = size.Width,
            WindowHeight = size.Height,
            WindowMaximized = WindowState == WindowState.Maximized
        };
    }

    /// <summary>
    /// Jeśli okno startuje większe niż dostępny obszar ekranu,
    /// rozciągnij do całego obszaru roboczego (praca -> zmaksymalizowane).
    /// </summary>
    private void FitToScreenWorkingArea()
    {
        // Uses the screen showing the window, else the primary one; with neither, nothing changes.
        var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (screen == null)
            return;

        // WorkingArea to fizyczne piksele, Bounds to DIP. Sprowadzamy do tej samej skali.
        var workingWidth = screen.WorkingArea.Width / screen.Scaling;
        var workingHeight = screen.WorkingArea.Height / screen.Scaling;

        // Width is NaN when not set explicitly, so the laid-out Bounds are used instead.
        var intendedWidth = !double.IsNaN(Width) ? Width : Bounds.Width;
        var intendedHeight = !double.IsNaN(Height) ? Height : Bounds.Height;

        // Example: a 1920x1040 working area at scaling 1.5 is 1280x693.3 DIP, so a 720-DIP-high
        // window maximizes; an exact match also maximizes, and nothing here ever un-maximizes.
        var desiredMaximized = intendedWidth >= workingWidth || intendedHeight >= workingHeight;
        if (desiredMaximized)
            WindowState = WindowState.Maximized;

    }
    private void MainWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only Normal-state sizes are recorded, so maximizing does not overwrite the restore size.
        if (WindowState == WindowState.Normal)
            _lastNormalSize = e.NewSize;
        CenterSettingsWindow();
    }

    private void MainWindow_PositionChanged(object? sender, PixelPointEventArgs e)
    {
        // The settings window follows the main window by the same pixel delta; e.g. a move from
        // (100,100) to (130,90) shifts it by +30 and -10.
        if (_settingsWindow != null && _settingsWindow.IsVisible)
        {
            var deltaX = e.Point.X - _lastPosition.X;
            var deltaY = e.Point.Y - _lastPosition.Y;
            var currentPos = _settingsWindow.Position;
            _settingsWindow.Position = new PixelPoint(currentPos.X + deltaX, currentPos.Y + deltaY);
        }
        // Updated even when no settings window is visible, so the next delta covers only the next
        // move.
        _lastPosition = e.Point;
        if (WindowState == WindowState.Normal)
            _lastNormalPosition = e.Point;
    }

    private void CenterSettingsWindow()
    {
        if (_settingsWindow != null && _settingsWindow.IsVisible)
        {
            // Bounds are in DIP but Position is in physical pixels, so the size difference is
            // scaled; e.g. 1000 vs 600 DIP at scaling 1.25 gives a 250 px offset.
            var scaling = this.RenderScaling;
            var parentSize = Bounds.Size;
            // Before layout the settings Bounds are zero, so the requested Width and Height are
            // used instead.
            var settingsWidth = _settingsWindow.Bounds.Width > 0 ? _settingsWindow.Bounds.Width : _settingsWindow.Width;
            var settingsHeight = _settingsWindow.Bounds.Height > 0 ? _settingsWindow.Bounds.Height : _settingsWindow.Height;
            var parentPos = Position;

            var x = parentPos.X + (parentSize.Width - settingsWidth) * scaling / 2;
            var y = parentPos.Y + (parentSize.Height - settingsHeight) * scaling / 2;
            // The int casts truncate the fractional pixel.
            _settingsWindow.Position = new PixelPoint((int)x, (int)y);
        }
    }

    private void TopBarDrag_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var position = e.GetPosition(this);
        // Only presses within the top 44 DIP of the window start a drag.
        if (position.Y > 44)
            return;

        // Walks up the parents of the pressed control; if any is a Button, the press belongs to
        // the button and no drag starts.
        if (e.Source is Control control)
        {
            Control? current = control;
            while (current != null)
            {
                if (current is Button)
                    return;
                current = current.Parent as Control;
            }
        }

        BeginMoveDrag(e);
    }

    private async void ShowDemoInfoDialog_Click(object sender, RoutedEventArgs e)
    {
        var dialogService = ((App)Avalonia.Application.Current!).Services.GetRequiredService<DialogService>();
        await dialogService.ShowDemoAsync(
            "Program umożliwia wyłącznie odczyt faktur wystawionych w ciągu ostatnich 7 dni.");
    }

    private async void EditInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        var services = ((App)Avalonia.Application.Current!).Services;
        var viewModel = services.GetRequiredService<CreateInvoiceViewModel>();

        // When the invoice list has a selected sent invoice, its record is loaded into the view
        // model before the dialog opens.
        if (DataContext is MainWindowViewModel { InvoiceList: { } listVm } &&
            listVm.SelectedSentInvoice is { } selected)
        {
            viewModel.loadInvoice(selected.SentRecord);
        }

        var window = new CreateInvoiceWindow(viewModel) { ShowInTaskbar = false };
        // The overlay stays visible while the dialog is open and is hidden in finally, even if
        // showing the dialog throws.
        DimOverlay.IsVisible = true;
        try
        {
            await window.ShowDialog<Invoice?>(this);
        }
        finally
        {
            DimOverlay.IsVisible = false;
        }
    }

    private async void UploadInvoiceButton_Click(object? sender, RoutedEventArgs e)
    {
        var services = ((App)Avalonia.Application.Current!).Services;
        var dialogService = services.GetRequiredService<DialogService>();

        List<UploadedInvoice> uploadedInvoices;
        try
        {
            // Multiple XML files may be chosen; an empty result means the picker was cancelled.
            var paths = await FileService.SelectedFiles(["*.xml"], true);
            if (paths.Count == 0)
                return;

            uploadedInvoices = await LoadUploadedInvoices(paths, dialogService);
        }
        catch (Exception ex)
        {
            // Errors from the picker or from loading a single file end the upload after showing
            // the exception message.
            await dialogService.ShowErrorAsync(ex.Message, "");
            return;
        }

        // Empty when every file failed or the user declined to send the rest.
        if (uploadedInvoices.Count == 0)
            return;

        DimOverlay.IsVisible = true;
        try
        {
            // Each invoice opens its own modal send window in turn; with three invoices the queue
            // shows 1/3, 2/3 and 3/3.
            for (var index = 0; index < uploadedInvoices.Count; index++)
            {
                var sendViewModel = new SendInvoiceViewModel(
                    services.GetRequiredService<KSeFLibrary.KSeFLibrary>(),
                    dialogService,
                    services.GetRequiredService<CredentialService>(),
                    services.GetRequiredService<SentInvoiceStore>(),
                    services.GetRequiredService<InvoiceInfoService>(),
                    uploadedInvoices[index],
                    false)
                {
                    QueuePosition = index + 1,
                    QueueCount = uploadedInvoices.Count
                };

                var window = new SendInvoiceWindow(sendViewModel) { ShowInTaskbar = false };
                await window.ShowDialog<bool>(this);

                // If the view model does not report MovedToNext after its dialog closes, the
                // remaining invoices are not shown.
                if (!sendViewModel.MovedToNext)
                {
                    break;
                }
            }
        }
        finally
        {
            DimOverlay.IsVisible = false;
        }
    }

    private static async Task<List<UploadedInvoice>> LoadUploadedInvoices(List<string> paths, DialogService dialogService)
    {
        // Pojedynczy plik – zachowujemy dotychczasową ścieżkę (wyjątki lecą do obsługi na górze)
        if (paths.Count == 1)
        {
            var path = paths[0];
            return [UploadedInvoice.FromXml(Fa3XmlWriter.ToXmlBytes(path), Path.GetFileNameWithoutExtension(path))];
        }

        var invoices = new List<UploadedInvoice>();
        var failedFiles = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                invoices.Add(UploadedInvoice.FromXml(Fa3XmlWriter.ToXmlBytes(path), Path.GetFileNameWithoutExtension(path)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nie udało się wczytać pliku " + path + ": " + ex.Message);
                failedFiles.Add(Path.GetFileName(path));
            }
        }

        // Every file loaded, so no dialog is shown.
        if (failedFiles.Count == 0)
            return invoices;

        // All files failed: the error lists their names and the empty list makes the caller stop.
        if (invoices.Count == 0)
        {
            await dialogService.ShowErrorAsync(
                "Nie udało się wczytać żadnej z wybranych faktur.",
                string.Join(", ", failedFiles));
            return invoices;
        }

        // Partial success asks the user; declining returns an empty list, so nothing is sent.
        var sendRemaining = await dialogService.ShowConfirmationAsync(
            "Nie wszystkie pliki zostały wczytane",
            $"Pominięte pliki z błędami: {string.Join(", ", failedFiles)}.\nCzy wysłać pozostałe faktury ({invoices.Count})?",
            "Wyślij");

        return sendRemaining ? invoices : [];
    }
    /// <summary>
    /// Upewnia się, że okno nie pojawi się w taskbarze i pokazuje je z zaciemnieniem.
    /// </summary>
    public async Task<T?> ShowDimmedDialogAsync<T>(Window window)
    {
        window.ShowInTaskbar = false;
        DimOverlay.IsVisible = true;
        try
        {
            // The dialog's typed result is returned once the window closes, and the overlay is
            // hidden afterwards either way.
            return await window.ShowDialog<T>(this);
        }
        finally
        {
            DimOverlay.IsVisible = false;
        }
    }

    private async void CreateInvoiceButton_Click(object sender, RoutedEventArgs e)
    {

        var services = ((App)Avalonia.Application.Current!).Services;
        var viewModel = services.GetRequiredService<CreateInvoiceViewModel>();
        // ShowInTaskbar is set by ShowDimmedDialogAsync, so it is not set here.
        var window = new CreateInvoiceWindow(viewModel);

        await this.ShowDimmedDialogAsync<Invoice?>(window);

    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (MainWindowViewModel)DataContext!;

        // Three states: no window means create and show it; an existing hidden one is activated; a
        // visible one is closed.
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow
            {
                ShowInTaskbar = false
            };
            // The Closed handler clears the field and the flag whichever way the window closes,
            // including via the button's third branch.
            _settingsWindow.Closed += (s, ev) =>
            {
                _settingsWindow = null;
                viewModel.IsSettingsOpen = false;
            };

            _settingsWindow.Show(this);
            viewModel.IsSettingsOpen = true;
        }
        else if (!_settingsWindow.IsVisible)
        {
            _settingsWindow.Activate();
            viewModel.IsSettingsOpen = true;
        }
        else
        {
            _settingsWindow.Close();
            viewModel.IsSettingsOpen = false;
        }

        // CenterSettingsWindow does nothing when no visible settings window remains.
        CenterSettingsWindow();
    }

    // Zaznaczenie wiersza klikniętego prawym przyciskiem myszy
    private void InvoicesGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var grid = sender as DataGrid;
        if (grid == null) return;

        // Only right-button presses change the selection here; left clicks keep the grid's normal
        // behaviour.
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;

        var row = FindParentRow(e.Source as Control);
        if (row?.DataContext is not InvoiceSummaryWrapper item) return;

        // A right click on an already selected row keeps the whole multi-selection, so the context
        // menu acts on all selected rows; otherwise the selection is replaced by this row.
        if (!grid.SelectedItems.Contains(item))
        {
            grid.SelectedItems.Clear();
            grid.SelectedItems.Add(item);
            // Jeśli chcemy też poprawnie ustawić SelectedItem px zaznaczeniu 1 elementu
            grid.SelectedItem = item;
        }
    }

    private async void DownloadUpoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Every selected grid item is passed to the command, not just the focused one.
            await viewModel.Actions.SaveInvoiceUpoCommand.ExecuteAsync(InvoicesGrid.SelectedItems);
        }
    }

    /// <summary>
    /// Returns the nearest DataGridRow among the control and its parents, or null when there is
    /// none.
    /// </summary>
    private static DataGridRow? FindParentRow(Control? control)
    {
        // Szukamy w górę drzewa wizualnego wiersza, w którym wystąpiło zdarzenie
        while (control != null)
        {
            if (control is DataGridRow row)
                return row;
            control = control.Parent as Control;
        }

        return null;
    }

    private void InvoicesGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        var row = e.Row;
        if (row.DataContext is not InvoiceSummaryWrapper item)
            return;

        // Applies the class at once, because the handler below reacts only to later IsPaid
        // changes.
        UpdateRowPaidClass(row, item.IsPaid);

        void handler(object? s, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(InvoiceSummaryWrapper.IsPaid))
            {
                // The class update is posted to the UI thread and reads IsPaid from the sender
                // when it runs, not when the event fired.
                Dispatcher.UIThread.Post(() =>
                {
                    if (s is InvoiceSummaryWrapper and { IsPaid: var isPaid })
                        UpdateRowPaidClass(row, isPaid);
                });
            }
        }

        // Stored under the row so unloading can unsubscribe; loading the same row again replaces
        // its entry.
        _rowHandlers[row] = (item, handler);
        item.PropertyChanged += handler;
    }

    private void InvoicesGrid_UnloadingRow(object? sender, DataGridRowEventArgs e)
    {
        var row = e.Row;
        // Rows whose DataContext was not an InvoiceSummaryWrapper were never tracked and are
        // ignored.
        if (_rowHandlers.TryGetValue(row, out var data))
        {
            data.item.PropertyChanged -= data.handler;
            _rowHandlers.Remove(row);
        }
    }

    /// <summary>
    /// Adding and removing can run repeatedly without duplicating the "paid" class.
    /// </summary>
    private static void UpdateRowPaidClass(DataGridRow row, bool isPaid)
    {
        if (isPaid)
        {
            if (!row.Classes.Contains("paid"))
                row.Classes.Add("paid");
        }
        else
        {
            row.Classes.Remove("paid");
        }
    }
}
