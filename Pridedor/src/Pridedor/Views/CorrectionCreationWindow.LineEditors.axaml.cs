/*
 * Builds the editor controls for invoice line rows in the correction window: text boxes, numeric
 * spinners and combo boxes. Each editor gets the "lineEditor" style class and is bound by name to
 * a property of the row it is placed in. The same factory methods feed both the data templates
 * stored in Resources and the BuildXCell helpers, so changing one editor changes both. Reflection
 * bindings resolve their paths at runtime, so a misspelled path is not caught at compile time.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pridedor.Views;

public partial class CorrectionCreationWindow : Window
{
    /// <summary>
    /// Registers theme brushes and one template per column under string keys, so these keys only
    /// resolve after this has run. Each template ignores its arguments and creates a fresh editor
    /// on every call, which binds through the data context it inherits.
    /// </summary>
    private void AddLineEditorResources()
    {
        Resources["InvoiceSurfaceBrush"] = CreateThemeBrush("InvoiceSurfaceColor");
        Resources["InvoiceToolbarBrush"] = CreateThemeBrush("InvoiceToolbarColor");
        Resources["InvoiceBorderBrush"] = CreateThemeBrush("InvoiceBorderColor");
        Resources["InvoiceDangerBrush"] = CreateThemeBrush("InvoiceDangerColor");

        Resources["LineNameEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateTextEditor("Name"));
        Resources["LineQuantityEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateQuantityEditor());
        Resources["LineUnitEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateTextEditor("Unit"));
        Resources["LineUnitPriceEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateUnitPriceEditor());
        Resources["LineGtuEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateComboEditor("GtuOptions", "GtuCode", 105));
        Resources["LineVatRateEditorTemplate"] = new FuncDataTemplate<object>((_, _) => CreateComboEditor("VatRateOptions", "SelectedVatRate", 95));
    }

    // The layout is built in code (BuildLayout), which also registers DimOverlay by name.
    private void InitializeComponent() => BuildLayout();

    /// <summary>
    /// The null-forgiving operator only silences the compiler; if no control named DimOverlay is
    /// registered, this yields null.
    /// </summary>
    private Border DimOverlay => this.FindControl<Border>("DimOverlay")!;

    private static Control BuildNameCell() => CreateTextEditor("Name");
    private static Control BuildQuantityCell() => CreateQuantityEditor();
    private static Control BuildUnitCell() => CreateTextEditor("Unit");
    private static Control BuildUnitPriceCell() => CreateUnitPriceEditor();
    private static Control BuildGtuCell() => CreateComboEditor("GtuOptions", "GtuCode", 105);
    private static Control BuildVatRateCell() => CreateComboEditor("VatRateOptions", "SelectedVatRate", 95);

    private static TextBox CreateTextEditor(string path)
    {
        var editor = new TextBox();
        editor.Classes.Add("lineEditor");
        // Two-way, so typing writes back to the bound row property as well as displaying it.
        editor.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return editor;
    }

    private static NumericUpDown CreateQuantityEditor()
    {
        var editor = new NumericUpDown();
        editor.Classes.Add("lineEditor");
        editor.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("Quantity") { Mode = BindingMode.TwoWay });
        // Quantity is limited to 0 through 100,000,000.
        editor.Minimum = 0m;
        editor.Maximum = 100000000m;
        return editor;
    }

    private static NumericUpDown CreateUnitPriceEditor()
    {
        var editor = new NumericUpDown();
        editor.Classes.Add("lineEditor");
        editor.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("UnitPrice") { Mode = BindingMode.TwoWay });
        // Values outside 0 through 10,000,000 are clipped to the nearest bound, so 12,000,000
        // becomes 10,000,000.
        editor.ClipValueToMinMax = true;
        editor.Minimum = 0m;
        editor.Maximum = 10000000m;
        editor.ShowButtonSpinner = false;
        editor.Increment = 0.01m;
        return editor;
    }

    private static ComboBox CreateComboEditor(string itemsPath, string selectedPath, double width)
    {
        var editor = new ComboBox();
        editor.Classes.Add("lineEditor");
        editor.VerticalAlignment = VerticalAlignment.Center;
        editor.Width = width;
        // Items flow one way from the row, while the selection below is written back.
        editor.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(itemsPath));
        editor.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding(selectedPath) { Mode = BindingMode.TwoWay });
        return editor;
    }
}
