using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor.Views;

public class ErrorWindow
: Window
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock MessageTextBlock;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal TextBlock ErrorInfoTextBlock;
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

#pragma warning disable CA1822
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        MessageTextBlock = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBlock>("MessageTextBlock");
        ErrorInfoTextBlock = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBlock>("ErrorInfoTextBlock");
    }
#pragma warning restore CA1822
}
