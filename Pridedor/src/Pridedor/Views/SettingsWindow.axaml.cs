/*
 * Shows the settings window, taking its view model from the app's service provider when one
 * exists, and closes it whenever a close-settings message is sent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Models;
using Pridedor.ViewModels;

namespace Pridedor.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        // If the app has no service provider, DataContext stays unset and the bindings have no
        // source.
        if (Application.Current is App { Services: { } provider })
        {
            DataContext = provider.GetRequiredService<SettingsViewModel>();
        }
        
        WeakReferenceMessenger.Default.Register<CloseSettingsWindowMessage>(this, (r, m) =>
        {
            Close();
        });
    }
}
