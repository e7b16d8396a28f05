/*
 * Shows a yes/no dialog with a caller-supplied title, message and confirm label, reporting the
 * choice through the Close result and IsConfirmed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor.Views;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup first, so the named controls exist before their text is
    /// set.
    /// </summary>
    public ConfirmationWindow(string title, string message, string confirmText = "Usuń") : this()
    {
        Title = title;
        TitleTextBlock.Text = title;
        MessageTextBlock.Text = message;
        ConfirmButton.Content = confirmText;
    }

    public bool IsConfirmed { get; private set; }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) =>
        Close(false);

    private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
    {
        // Stays false if the window is cancelled or closed any other way.
        IsConfirmed = true;
        Close(true);
    }
}
