/*
 * Avalonia dialog that shows a message and remembers whether its checkbox was ticked, for callers
 * to read after it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor;

public partial class DemoKsefInfoWindow : Window
{
    public bool IsDoNotShowChecked { get; private set; }

    public DemoKsefInfoWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the layout before the text is set.
    /// </summary>
    public DemoKsefInfoWindow(string message) : this()
    {
        if (MessageTextBlock != null)
        {
            MessageTextBlock.Text = message;
        }
    }

    private void Checkbox_Click(object? sender, RoutedEventArgs e)
    {
        // A null (indeterminate) checkbox state counts as unchecked.
        IsDoNotShowChecked = DoNotShowCheckBox.IsChecked ?? false;
    }

    private void Button_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
