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
    public ErrorWindow(string message, string errorInfoTextBlock = "") : this()
    {
        if (MessageTextBlock != null)
            MessageTextBlock.Text = message;

        if (ErrorInfoTextBlock != null)
        {
            ErrorInfoTextBlock.Text = errorInfoTextBlock.Length > 150
                ? errorInfoTextBlock.Substring(0, 150) + "..." : errorInfoTextBlock;
        }
    }
    private void Button_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
