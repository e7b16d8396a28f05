/*
 * Builds the invoice window's brushes, converter, padded control template and per-column data
 * templates in code. The brushes take their colour from a window resource, so they follow changes
 * to that resource. Each data template makes a new editor control for every row item, tags it with
 * a style class and binds it to a row property named by string (Name, Quantity, Unit, UnitPrice,
 * GtuCode, SelectedVatRate). The remove-button template is an instance method because it hooks up
 * the window's click handler and looks up the window's icon resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Pridedor.Models;

namespace Pridedor.Views;

public partial class CreateInvoiceWindow : Window
{
    private SolidColorBrush CreateSurfaceBrush() => CreateColorResourceBrush("InvoiceSurfaceColor");

    private SolidColorBrush CreateToolbarBrush() => CreateColorResourceBrush("InvoiceToolbarColor");

    private SolidColorBrush CreateBorderBrush() => CreateColorResourceBrush("InvoiceBorderColor");

    private SolidColorBrush CreateDangerBrush() => CreateColorResourceBrush("InvoiceDangerColor");

    private SolidColorBrush CreateColorResourceBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        // The resource observable pushes the current colour for the key and pushes again whenever
        // that resource changes, so one brush keeps tracking the resource.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }

    private static IsNotZeroConverter CreateIsNotZeroConverter() => new IsNotZeroConverter();

    private static IControlTemplate CreatePaddedContentTemplate()
    {
        // TemplateBinding passes the templated control's Padding and Content to the presenter, so
        // padding set on the control lands inside the template.
        return new FuncControlTemplate((_, _) =>
        {
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            return presenter;
        });
    }

    private static IDataTemplate CreateNameEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBox = new TextBox();
            textBox.Classes.Add("lineEditor");
            // A reflection binding finds the property by name on the row item at runtime, so a
            // misspelt or renamed property is not caught by the compiler.
            textBox.Bind(TextBox.TextProperty, new ReflectionBindingExtension("Name") { Mode = BindingMode.TwoWay });
            return textBox;
        });
    }

    private static IDataTemplate CreateQuantityEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var numericUpDown = new NumericUpDown();
            numericUpDown.Classes.Add("lineEditor");
            numericUpDown.Bind(NumericUpDown.ValueProperty, new ReflectionBindingExtension("Quantity") { Mode = BindingMode.TwoWay });
            // With these bounds the control keeps a quantity between 1 and 100,000,000, so a row
            // cannot be set to zero pieces through this editor.
            numericUpDown.Minimum = 1m;
            numericUpDown.Maximum = 100000000m;
            return numericUpDown;
        });
    }

    private static IDataTemplate CreateUnitEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBox = new TextBox();
            textBox.Classes.Add("lineEditor");
            textBox.Bind(TextBox.TextProperty, new ReflectionBindingExtension("Unit") { Mode = BindingMode.TwoWay });
            return textBox;
        });
    }

    private static IDataTemplate CreateUnitPriceEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var numericUpDown = new NumericUpDown();
            numericUpDown.Classes.Add("lineEditor");
            numericUpDown.Bind(NumericUpDown.ValueProperty, new ReflectionBindingExtension("UnitPrice") { Mode = BindingMode.TwoWay });
            // Clipping pulls an out-of-range entry back to the nearest bound; for example,
            // 12,000,000 becomes 10,000,000 and -5 becomes 0.
            numericUpDown.ClipValueToMinMax = true;
            numericUpDown.Minimum = 0m;
            numericUpDown.Maximum = 10000000m;
            numericUpDown.ShowButtonSpinner = false;
            // The spinner is hidden, but a step of 0.01 still sets the amount each increment
            // changes the price.
            numericUpDown.Increment = 0.01m;
            return numericUpDown;
        });
    }

    private static IDataTemplate CreateGtuEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var comboBox = new ComboBox();
            comboBox.Classes.Add("lineEditor");
            comboBox.VerticalAlignment = VerticalAlignment.Center;
            comboBox.Width = 105d;
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("GtuOptions"));
            // The selection shows only when GtuCode equals one of the entries in GtuOptions;
            // choosing an entry writes it back to GtuCode.
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBindingExtension("GtuCode") { Mode = BindingMode.TwoWay });
            return comboBox;
        });
    }

    private static IDataTemplate CreateVatRateEditorTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var comboBox = new ComboBox();
            comboBox.Classes.Add("lineEditor");
            comboBox.Width = 95d;
            comboBox.VerticalAlignment = VerticalAlignment.Center;
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("VatRateOptions"));
            // The same pairing as the GTU editor applies here: SelectedVatRate must match an entry
            // of VatRateOptions to appear selected.
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBindingExtension("SelectedVatRate") { Mode = BindingMode.TwoWay });
            return comboBox;
        });
    }

    private IDataTemplate CreateRemoveLineButtonTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("dangerButton");
            // Every row's button shares the window's one RemoveLineButton_Click handler, which
            // runs on both bubbling and direct Click events.
            button.AddHandler(Button.ClickEvent, RemoveLineButton_Click, RoutingStrategies.Bubble | RoutingStrategies.Direct);
            button.Margin = new Thickness(5d, 3d, 5d, 3d);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(button, "Usuń pozycję");
            button.Content = new PathIcon
            {
                Data = this.FindResource("delete_regular") as Geometry,
                Width = 15d,
                Height = 15d
            };
            return button;
        });
    }
}
