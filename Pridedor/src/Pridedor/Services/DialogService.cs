/*
 * Shows the application's modal dialogs and returns what the user chose. Each public method wraps
 * its work in RunOnUIThreadAsync, so callers on any thread build and show the window on the
 * Avalonia UI thread. Most of them pass the window to ShowDialogAsync. ShowDialogAsync dims the
 * open windows, keeps the dialog horizontally centred near the top of an anchor window, awaits its
 * closure and then restores opacities. The demo notice reads and writes the shared ConfigService
 * configuration to remember whether the user opted out of it.
 */
using Avalonia;
using Avalonia.Threading;
using Pridedor.Models;
using Pridedor.ViewModels.InvoiceCreation;
using Pridedor.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pridedor.Services
{
    public class DialogService
    {
        /// <summary>
        /// Holds the configuration whose SkipDemoEnvironmentDialog flag ShowDemoInfoWindowAsync
        /// reads and sets.
        /// </summary>
        private readonly ConfigService _configService;
        public DialogService(ConfigService configService)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }
        public async Task ShowErrorAsync(string message, string error = "")
        {
            await RunOnUIThreadAsync(async () =>
            {
            // Only the first 400 characters of the error detail reach the window: a 1000-character
            // stack trace shows its first 400, while a 50-character one is shown whole.
            var errorWindow = new ErrorWindow(message, error.Substring(0, Math.Min(error.Length, 400)));
            await ShowDialogAsync(errorWindow);
            });
        }
        public async Task ShowInfoAsync(string message)
        {
            await RunOnUIThreadAsync(async () =>
            {
                var infoWindow = new InfoWindow(message);
                await ShowDialogAsync(infoWindow);
            });
        }
        public async Task<bool> ShowConfirmationAsync(string title, string message, string confirmText)
        {
            return await RunOnUIThreadAsync(async () =>
            {
                var confirmationWindow = new ConfirmationWindow(title, message, confirmText);
                await ShowDialogAsync(confirmationWindow);
                // Read after the awaited dialog has closed, so it reflects the user's final
                // choice.
                return confirmationWindow.IsConfirmed;
            });
        }
        public async Task<bool> ShowCorrectionWindowAsync(CorrectionCreationViewModel viewModel)
        {
            return await RunOnUIThreadAsync(async () =>
            {
                // Returns false without showing anything unless the app runs with a classic
                // desktop lifetime whose main window is a MainWindow. This dialog uses that
                // window's own dimmed display rather than ShowDialogAsync.
                if (Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ||
                    desktop.MainWindow is not MainWindow mainWindow)
                    return false;
                return await mainWindow.ShowDimmedDialogAsync<bool>(new CorrectionCreationWindow(viewModel));
            });
        }
        public async Task ShowReleaseNotes(List<ReleaseNote> releaseNotes)
        {
            await RunOnUIThreadAsync(async () =>
            {
                var releaseNotesWindow = new WhatsNewWindow(releaseNotes);
                await ShowDialogAsync(releaseNotesWindow);
            });
        }
        public async Task ShowDemoAsync(string message)
        {
            await RunOnUIThreadAsync(async () =>
            {
                var demoWindow = new DemoInfoWindow(message);
                await ShowDialogAsync(demoWindow);
            });
        }
        public async Task ShowDemoInfoWindowAsync(string message)
        {
            // Once the user has opted out, the notice is skipped entirely.
            if (_configService.Config.SkipDemoEnvironmentDialog)
            {
                return;
            }
            var isDoNotShowChecked = await RunOnUIThreadAsync(async () =>
            {
                var window = new DemoKsefInfoWindow(message);
                await ShowDialogAsync(window);
                return window.IsDoNotShowChecked;
            });
            if (isDoNotShowChecked)
            {
                // Config is replaced with a copy carrying the flag rather than changed in place,
                // so the change goes through ConfigService's Config setter.
                _configService.Config = _configService.Config with
                {
                    SkipDemoEnvironmentDialog = true
                };
            }
        }

        private Task<T> RunOnUIThreadAsync<T>(Func<Task<T>> action)
        {
            // Runs the action inline when already on the UI thread. Otherwise it is queued with
            // InvokeAsync, and the returned task completes when the action's own task does.
            return Dispatcher.UIThread.CheckAccess() ? action() : Dispatcher.UIThread.InvokeAsync(action);
        }
        private Task RunOnUIThreadAsync(Func<Task> action)
        {
            return Dispatcher.UIThread.CheckAccess() ? action() : Dispatcher.UIThread.InvokeAsync(action);
        }
        private async Task ShowDialogAsync(Avalonia.Controls.Window dialog)
        {
            // The dialog is kept off the taskbar and positioned manually, so ApplyCentering
            // decides where it appears instead of the platform.
            dialog.ShowInTaskbar = false;
            dialog.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var activeWindows = desktop.Windows.ToList();
                // Each window gets back the opacity it had, so windows an outer dialog dimmed stay dimmed.
                var previousOpacity = activeWindows.ToDictionary(w => w, w => (w.Content as Avalonia.Controls.Control)?.Opacity ?? 1.0);
                // The owner is the first active visible window, which may be an outer dialog; if
                // there is none, MainWindow is used.
                var ownerWindow = activeWindows.FirstOrDefault(w => w.IsActive && w.IsVisible) ?? desktop.MainWindow;

                foreach (var w in activeWindows)
                {
                    if (w.Content is Avalonia.Controls.Control content)
                    {
                        content.Opacity = 0.5;
                    }
                }

                if (ownerWindow != null)
                {
                    // Centering follows the main window whenever it is visible, even if another
                    // window owns the dialog.
                    var anchorWindow = desktop.MainWindow is { IsVisible: true } mainWindow ? mainWindow : ownerWindow;
                    void ApplyCentering(object? sender, EventArgs e)
                    {
                        if (!dialog.IsVisible) return;
                        var scaling = anchorWindow.RenderScaling;
                        var anchorSize = anchorWindow.Bounds.Size;
                        // Read real DIP width: Bounds may be 0 before measure; Width=NaN when SizeToContent is used
                        var w = dialog.Bounds.Width;
                        if (w <= 0 || double.IsNaN(w))
                            w = double.IsNaN(dialog.Width) ? 0 : dialog.Width;
                        var anchorPos = anchorWindow.Position;
                        // Position is in physical pixels while sizes are in DIPs, so the width gap
                        // is scaled. An anchor at X=100 that is 800 DIP wide, a 400 DIP dialog and
                        // scaling 1.5 give x = 100 + 400 × 1.5 / 2 = 400. The y value sits 30
                        // pixels below the anchor's top.
                        var x = anchorPos.X + (anchorSize.Width - w) * scaling / 2;
                        var y = anchorPos.Y + 30;
                        if (!double.IsNaN(x) && !double.IsInfinity(x))
                            dialog.Position = new PixelPoint((int)x, (int)y);
                    }
                    EventHandler<Avalonia.Controls.PixelPointEventArgs> positionChangedHandler = (s, e) => ApplyCentering(s, e);
                    EventHandler<Avalonia.Controls.SizeChangedEventArgs> sizeChangedHandler = (s, e) => ApplyCentering(s, e);

                    // Re-centres when the anchor moves or the dialog resizes, which covers
                    // SizeToContent dialogs whose width is known only after layout.
                    anchorWindow.PositionChanged += positionChangedHandler;
                    dialog.SizeChanged += sizeChangedHandler;
                    try
                    {
                        ApplyCentering(null, EventArgs.Empty);
                        await dialog.ShowDialog(ownerWindow);
                    }
                    finally
                    {
                        // Unsubscribing in finally stops the anchor from repositioning a closed
                        // dialog, even if showing it threw.
                        anchorWindow.PositionChanged -= positionChangedHandler;
                        dialog.SizeChanged -= sizeChangedHandler;

                        // Windows are listed again because some may have opened or closed
                        // meanwhile; any window not recorded before gets full opacity.
                        var currentWindows = desktop.Windows.ToList();
                        foreach (var w in currentWindows)
                        {
                            if (w.Content is Avalonia.Controls.Control content)
                            {
                                content.Opacity = previousOpacity.GetValueOrDefault(w, 1.0);
                            }
                        }
                    }
                }
                else
                {
                    // With no owner, the dialog is shown modeless and this method returns without
                    // waiting for it to close.
                    dialog.Show();
                }
            }
        }
    }
}
