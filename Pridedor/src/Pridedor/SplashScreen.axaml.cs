/*
 * A splash window that, once loaded, awaits its SplashScreenViewModel's initialization and logs
 * any exception as fatal.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pridedor.ViewModels;
using Serilog;
using System.Diagnostics.CodeAnalysis;

namespace Pridedor;

public partial class SplashScreen : Window
{
    public SplashScreen()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // OnLoaded is async void, so nothing can await it, and an exception not caught here would
        // not reach any caller.
        try
        {
            // With no data context of this type, nothing is initialized.
            if (DataContext is SplashScreenViewModel vm)
            {
                await vm.InitializeAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception during SplashScreen initialization");
        }
    }

    private void Window_Activated(object? sender, EventArgs e)
    {
    }

    private void Button_ActualThemeVariantChanged(object? sender, EventArgs e)
    {
    }
}
