/*
 * Shows an error dialog with a message and shortened detail text, and closes itself when its
 * button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor.Views;

public partial class ErrorWindow
: Window
{
    public ErrorWindow()
    {
        InitializeComponent();
    }
    public ErrorWindow(string message, string errorInfo = "") : this()
    {
        if (MessageTextBlock != null)
            MessageTextBlock.Text = message;

        if (ErrorInfoTextBlock != null)
        {
            // Details longer than 150 characters keep only the first 150 plus "...", so a
            // 200-character text shows as 153 characters.
            ErrorInfoTextBlock.Text = errorInfo.Length > 150
                ? errorInfo.Substring(0, 150) + "..." : errorInfo;
        }
    }
    private void Button_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
