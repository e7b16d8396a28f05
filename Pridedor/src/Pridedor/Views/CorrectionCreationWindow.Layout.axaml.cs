/*
 * Builds the whole visual tree of the correction window in code. BuildLayout sizes the window,
 * installs theme-aware resources and styles, then adds a frame made of a header, a scrolling body
 * and a footer, plus a hidden dim overlay. Data-bound elements use ReflectionBinding with property
 * names such as InvoiceNumber, Lines, VatSummaries and CreateCorrectionCommand, resolved at run
 * time against the window's data context, so a renamed view-model property fails only at run time.
 * Brushes come from resource keys, either defined here per theme variant or taken from
 * higher-level resources, and are looked up dynamically so a theme switch restyles the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Pridedor.ViewModels.InvoiceCreation;

namespace Pridedor.Views;

public partial class CorrectionCreationWindow : Window
{
    /// <summary>
    /// Resources are assigned before any control is built. The brushes made in CreateResources
    /// subscribe to the window's resource observable before the dictionary is set and receive their
    /// colour once it is in place.
    /// </summary>
    private void BuildLayout()
    {
        Title = "Korekta faktury";
        // The avares URI points into the assembly's embedded resources, and AssetLoader.Open
        // throws if no icon is embedded under that path.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pridedor/Assets/logo-icon.ico")));
        // Only the width is fixed; the height comes from content, limited from below by MinHeight.
        Width = 1180;
        SizeToContent = SizeToContent.Height;
        MinWidth = 980;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Resources = CreateResources();
        AddStyles();

        var root = new Grid();
        root.Children.Add(CreateFrame());

        // The overlay is added after the frame in the same single-cell grid, so it draws on top of
        // everything; it stays hidden until shown by name.
        var dimOverlay = new Border { Name = "DimOverlay", IsVisible = false };
        // DimmedWindow is not defined in this window's resources, so it resolves from resources
        // further up, such as the application's.
        BindResource(dimOverlay, Border.BackgroundProperty, "DimmedWindow");
        root.Children.Add(dimOverlay);

        Content = root;

        var nameScope = new NameScope();
        nameScope.Register("DimOverlay", dimOverlay);
        // The overlay is looked up by name elsewhere, and a window built in code has no XAML name
        // scope, so one is created and completed here; without it a lookup of "DimOverlay" finds
        // nothing.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private ResourceDictionary CreateResources()
    {
        // Holds four colours for each theme variant plus four brushes, and every control in the
        // window that uses one of those keys shares the same brush instance.
        var resources = new ResourceDictionary();

        // Colours live in theme dictionaries so the Default and Dark variants each supply their
        // own value under the same key; brushes below pick up whichever variant is active.
        resources.ThemeDictionaries.Add(ThemeVariant.Default, new ResourceDictionary
        {
            ["InvoiceSurfaceColor"] = Color.FromUInt32(0xFFFFFFFF),
            ["InvoiceToolbarColor"] = Color.FromUInt32(0xFFF6F7F9),
            ["InvoiceBorderColor"] = Color.FromUInt32(0xFFD5D9DF),
            ["InvoiceDangerColor"] = Color.FromUInt32(0xFFB42318),
        });

        resources.ThemeDictionaries.Add(ThemeVariant.Dark, new ResourceDictionary
        {
            ["InvoiceSurfaceColor"] = Color.FromUInt32(0xFF202020),
            ["InvoiceToolbarColor"] = Color.FromUInt32(0xFF272727),
            ["InvoiceBorderColor"] = Color.FromUInt32(0xFF3C3C3C),
            ["InvoiceDangerColor"] = Color.FromUInt32(0xFFFF6B6B),
        });

        // Brush keys must differ from the colour keys; each brush binds to its colour key, so
        // sharing a key would make the brush look itself up.
        resources["InvoiceSurfaceBrush"] = CreateThemeBrush("InvoiceSurfaceColor");
        resources["InvoiceToolbarBrush"] = CreateThemeBrush("InvoiceToolbarColor");
        resources["InvoiceBorderBrush"] = CreateThemeBrush("InvoiceBorderColor");
        resources["InvoiceDangerBrush"] = CreateThemeBrush("InvoiceDangerColor");

        return resources;
    }

    /// <summary>
    /// The brush follows its colour key through a resource observable, so one brush instance
    /// changes colour when the theme variant switches instead of being rebuilt.
    /// </summary>
    private SolidColorBrush CreateThemeBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        // GetResourceObservable is taken from the window, not from the brush, because the brush is
        // not in the logical tree and could not resolve the theme colour itself.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }

    /// <summary>
    /// Each style matches a class name that the builder methods add to controls, so a control
    /// without the class gets none of these setters.
    /// </summary>
    private void AddStyles()
    {
        // CreateSection gives every body card this look: 16 pixels of padding, a 6-pixel radius
        // and a 1-pixel themed border.
        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, DynamicResource("InvoiceSurfaceBrush")),
                new Setter(Border.BorderBrushProperty, DynamicResource("InvoiceBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
            }
        });

        // Section titles are 16-point semibold, while the header title and the totals captions set
        // their sizes directly instead.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // MutedGrayBrush is not defined in this window, so it resolves from resources higher up.
        // The 4-pixel bottom margin separates a label from its field in CreateLabeledField.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, DynamicResource("MutedGrayBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
            }
        });

        // Text boxes share the date picker style's 30-pixel minimum, so fields placed side by side
        // in the correction row have one height.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("invoiceField"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        Styles.Add(new Style(x => x.OfType<DatePicker>().Class("invoiceField"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        // The date picker's own template text blocks are targeted so the date text centres
        // vertically once MinHeight raises the field to 30.
        Styles.Add(new Style(x => x.OfType<DatePicker>().Class("invoiceField").Template().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // A 30-pixel editor with 3 pixels above and below needs 36 pixels, which fits within the
        // 40-pixel minimum row height set in CreateLinesGrid with 4 to spare.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("lineEditor"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.MarginProperty, new Thickness(3)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("lineEditor"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.MarginProperty, new Thickness(3)),
            }
        });

        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("lineEditor"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.MarginProperty, new Thickness(3)),
            }
        });

        // Used by the Towary and Dodaj toolbar buttons; their minimum height of 32 is 4 pixels
        // less than the primary button's 36.
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondaryButton"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            }
        });

        // Background and border share AccentOrangeBrush, and AccentOrangeBrushPale replaces both
        // on hover through the template style below; neither key is defined in this window.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primaryButton"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("AccentOrangeBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("AccentOrangeBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF1D1D1D)),
            }
        });

        // Hover colours are set on the template's PART_ContentPresenter because the default button
        // theme paints hover there; a setter on the Button itself would be hidden by the theme's
        // own hover style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primaryButton").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, DynamicResource("AccentOrangeBrushPale")),
                new Setter(ContentPresenter.BorderBrushProperty, DynamicResource("AccentOrangeBrushPale")),
            }
        });

        // A 32-by-32 button with 8 pixels of padding leaves 16 by 16 for its content, and the
        // zero-alpha background means only the hover style paints a fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dangerButton"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("SystemControlForegroundBaseMediumBrush")),
            }
        });

        // On hover only the foreground switches to the theme-dependent danger colour, while the
        // template style that follows paints the background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dangerButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("InvoiceDangerBrush")),
            }
        });

        // Same reason as the primary button: the hover background must go onto
        // PART_ContentPresenter to override the theme's hover fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dangerButton").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, DynamicResource("InvoiceToolbarBrush")),
            }
        });

        // Both grid-line brushes are set even though only horizontal lines are visible, so a grid
        // that turns on vertical lines already has a themed brush.
        Styles.Add(new Style(x => x.OfType<DataGrid>().Class("invoiceGrid"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("InvoiceSurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("InvoiceBorderBrush")),
                new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.Horizontal),
                new Setter(DataGrid.HorizontalGridLinesBrushProperty, DynamicResource("InvoiceBorderBrush")),
                new Setter(DataGrid.VerticalGridLinesBrushProperty, DynamicResource("InvoiceBorderBrush")),
            }
        });
    }

    /// <summary>
    /// Three rows: header and footer size to content, the body takes what remains, so with
    /// SizeToContent on height the window grows with the body until the scroll viewer takes over.
    /// </summary>
    private Border CreateFrame()
    {
        // GraySecondaryColorBrush resolves from resources outside this window. It shows in the
        // gaps between body cards, because the header, the footer and the cards paint their own
        // surface brush.
        var frame = new Border { BorderThickness = new Thickness(1) };
        BindResource(frame, Border.BackgroundProperty, "GraySecondaryColorBrush");
        BindResource(frame, Border.BorderBrushProperty, "InvoiceBorderBrush");

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(CreateHeader());

        var body = CreateBody();
        Grid.SetRow(body, 1);
        layout.Children.Add(body);

        var footer = CreateFooter();
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        frame.Child = layout;
        return frame;
    }

    private Border CreateHeader()
    {
        // Only a bottom line is drawn, separating the header from the body; the footer uses a top
        // line in the same way.
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 14),
        };
        BindResource(header, Border.BackgroundProperty, "InvoiceSurfaceBrush");
        BindResource(header, Border.BorderBrushProperty, "InvoiceBorderBrush");

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Korekta faktury",
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
        });

        // The invoice number sits beside the fixed title at the same size, and when InvoiceNumber
        // is null only the title shows.
        var invoiceNumberText = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold };
        invoiceNumberText.Bind(TextBlock.TextProperty, new ReflectionBinding("InvoiceNumber"));
        panel.Children.Add(invoiceNumberText);

        header.Child = panel;
        return header;
    }

    /// <summary>
    /// With horizontal scrolling disabled, the stack is measured at the viewport width, so content
    /// is fitted to that width rather than scrolled sideways. A vertical bar appears only when
    /// content is taller than the viewport.
    /// </summary>
    private ScrollViewer CreateBody()
    {
        var content = new StackPanel
        {
            Margin = new Thickness(20, 16, 20, 18),
            Spacing = 12,
        };
        content.Children.Add(CreateCorrectionSection());
        content.Children.Add(CreateBuyerSection());
        content.Children.Add(CreateLinesSection());

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        };
    }

    private Border CreateCorrectionSection()
    {
        var panel = new StackPanel { Spacing = 11 };
        panel.Children.Add(CreateSectionTitle("Dane korekty"));

        // A 250-pixel number field, an Auto column sized by the date picker, and a star column
        // that gives the reason field all remaining width.
        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,Auto,*"),
            ColumnSpacing = 12,
        };

        // The number field needs no Grid.SetColumn call because column 0 is the default.
        fields.Children.Add(CreateLabeledField("Numer korekty",
            CreateInvoiceField("CorrectionNumber", true)));

        var datePicker = new DatePicker();
        datePicker.Classes.Add("invoiceField");
        // DatePicker.SelectedDate is a nullable DateTimeOffset, so CorrectionIssueDate must be a
        // type the binding can convert to and from it in both directions.
        datePicker.Bind(DatePicker.SelectedDateProperty,
            new ReflectionBinding("CorrectionIssueDate") { Mode = BindingMode.TwoWay });
        var dateField = CreateLabeledField("Data wystawienia", datePicker);
        Grid.SetColumn(dateField, 1);
        fields.Children.Add(dateField);

        var reasonField = CreateLabeledField("Przyczyna korekty",
            CreateInvoiceField("CorrectionReason", true, "Opcjonalne"));
        Grid.SetColumn(reasonField, 2);
        fields.Children.Add(reasonField);

        panel.Children.Add(fields);
        return CreateSection(panel);
    }

    private Border CreateBuyerSection()
    {
        var panel = new StackPanel { Spacing = 11 };
        panel.Children.Add(CreateSectionTitle("Nabywca"));

        // The middle column is 1 pixel wide and holds the vertical separator between the two buyer
        // columns.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,1,*"),
            ColumnSpacing = 16,
        };

        var leftColumn = new StackPanel { Spacing = 11 };

        // The NIP box binds one way and is read only; the tooltip explains that a wrong buyer NIP
        // cannot be changed by a correction and needs a correction to zero plus a new invoice.
        var nipBox = CreateInvoiceField("BuyerNip", false);
        nipBox.IsReadOnly = true;
        ToolTip.SetTip(nipBox, "Błędnego NIP nabywcy nie można poprawić korektą. Wymagana jest korekta do zera i wystawienie nowej faktury.");
        var nipField = CreateLabeledField("NIP", nipBox);
        // Width and alignment are set on the labelled panel, so the label and the box share the
        // 200 pixels at the left of the star column.
        nipField.Width = 200;
        nipField.HorizontalAlignment = HorizontalAlignment.Left;
        leftColumn.Children.Add(nipField);

        leftColumn.Children.Add(CreateLabeledField("Nazwa", CreateInvoiceField("BuyerName", true)));
        columns.Children.Add(leftColumn);

        var separator = new Border { Width = 1 };
        Grid.SetColumn(separator, 1);
        BindResource(separator, Border.BackgroundProperty, "InvoiceBorderBrush");
        columns.Children.Add(separator);

        var rightColumn = new StackPanel { Spacing = 11 };
        Grid.SetColumn(rightColumn, 2);

        // With an 80-pixel country column and 8 pixels of spacing, the address field gets the
        // right column's width minus 88.
        var addressRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*"),
            ColumnSpacing = 8,
        };
        var countryBox = CreateInvoiceField("BuyerCountryCode", true);
        // The country field takes only two characters, matching a two-letter country code.
        countryBox.MaxLength = 2;
        countryBox.TextAlignment = TextAlignment.Center;
        addressRow.Children.Add(CreateLabeledField("Kraj", countryBox));
        var addressField = CreateLabeledField("Adres", CreateInvoiceField("BuyerAddressLine", true));
        Grid.SetColumn(addressField, 1);
        addressRow.Children.Add(addressField);
        rightColumn.Children.Add(addressRow);

        // E-mail takes the remaining width and phone a fixed 250 pixels; setting column 0 for
        // e-mail only restates the default.
        var contactRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,250"),
            ColumnSpacing = 8,
        };
        var emailField = CreateLabeledField("E-mail", CreateInvoiceField("BuyerEmail", true, "Opcjonalne"));
        Grid.SetColumn(emailField, 0);
        contactRow.Children.Add(emailField);
        var phoneField = CreateLabeledField("Telefon", CreateInvoiceField("BuyerPhone", true, "Opcjonalne"));
        Grid.SetColumn(phoneField, 1);
        contactRow.Children.Add(phoneField);
        rightColumn.Children.Add(contactRow);

        columns.Children.Add(rightColumn);
        panel.Children.Add(columns);
        return CreateSection(panel);
    }

    private Border CreateLinesSection()
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(CreateLinesToolbar());

        // ClipToBounds keeps the data grid from drawing outside this border.
        var gridBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = CreateLinesGrid(),
        };
        BindResource(gridBorder, Border.BorderBrushProperty, "InvoiceBorderBrush");
        panel.Children.Add(gridBorder);

        // The VAT table is star-sized and the totals panel is a fixed 300 pixels, so with 18
        // pixels of spacing the table gets the section's inner width minus 318.
        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            ColumnSpacing = 18,
        };

        var vatPanel = new StackPanel { Spacing = 7 };
        vatPanel.Children.Add(new TextBlock
        {
            Text = "Podsumowanie VAT po korekcie",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        });
        vatPanel.Children.Add(CreateVatSummaryGrid());
        summary.Children.Add(vatPanel);

        var totals = CreateTotalsPanel();
        Grid.SetColumn(totals, 1);
        summary.Children.Add(totals);

        panel.Children.Add(summary);
        return CreateSection(panel);
    }

    private Grid CreateLinesToolbar()
    {
        // The star first column pushes currency, price type and the two buttons to the right edge,
        // each in its own Auto column.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 10,
        };

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
        };
        titlePanel.Children.Add(CreateSectionTitle("Pozycje"));
        // A fixed 200-pixel width with wrapping makes a long item error break over several lines
        // under the title instead of widening its column.
        var warning = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The line items' error shows here; the footer shows the status message.
        warning.Bind(TextBlock.TextProperty, new ReflectionBinding("InvoiceItemErrorMessage"));
        BindResource(warning, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        titlePanel.Children.Add(warning);
        toolbar.Children.Add(titlePanel);

        var currencyPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(currencyPanel, 1);
        currencyPanel.Children.Add(CreateFieldLabel("Waluta"));
        // Currency and PriceBaseLabel go to TextBlock.Text, so they are shown only and cannot be
        // edited in this window.
        var currency = CreateBoundText("Currency");
        currency.FontSize = 16;
        currency.FontWeight = FontWeight.SemiBold;
        currencyPanel.Children.Add(currency);
        toolbar.Children.Add(currencyPanel);

        var priceModePanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 8, 0),
        };
        Grid.SetColumn(priceModePanel, 2);
        priceModePanel.Children.Add(CreateFieldLabel("Rodzaj cen"));
        var priceMode = CreateBoundText("PriceBaseLabel");
        priceMode.FontSize = 16;
        priceMode.FontWeight = FontWeight.SemiBold;
        priceModePanel.Children.Add(priceMode);
        toolbar.Children.Add(priceModePanel);

        // The add button runs AddLineCommand from the view model, but this button calls a
        // code-behind click handler. Both sit at the bottom of the toolbar row, level with the
        // values under the labels.
        var warehouseButton = new Button
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Towary",
            MinWidth = 75,
        };
        Grid.SetColumn(warehouseButton, 3);
        warehouseButton.Classes.Add("secondaryButton");
        warehouseButton.Click += WarehouseItemsButton_Click;
        toolbar.Children.Add(warehouseButton);

        var addButton = new Button
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = "Dodaj",
            MinWidth = 75,
        };
        Grid.SetColumn(addButton, 4);
        addButton.Classes.Add("secondaryButton");
        addButton.Bind(Button.CommandProperty, new ReflectionBinding("AddLineCommand"));
        toolbar.Children.Add(addButton);

        return toolbar;
    }

    private DataGrid CreateLinesGrid()
    {
        // The fixed 250-pixel height stops the grid from growing with the number of lines, so it
        // scrolls internally and the window's content height does not depend on the line count.
        var linesGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            Height = 250,
        };
        linesGrid.Classes.Add("invoiceGrid");
        // Lines is bound by name only; rows follow the collection as far as it raises change
        // notifications.
        linesGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Lines"));

        // These styles are added to the grid's own Styles, so they apply only inside this grid;
        // the VAT grid gets its own header style at 32 pixels.
        linesGrid.Styles.Add(CreateColumnHeaderStyle(36d));
        linesGrid.Styles.Add(new Style(x => x.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 40d),
            }
        });

        // Only the name column is star-sized, and the five fixed columns total 150 + 80 + 160 +
        // 110 + 100 = 600 pixels, so the name column gets what remains of the grid width.
        linesGrid.Columns.Add(CreateLineColumn("Nazwa", new DataGridLength(1, DataGridLengthUnitType.Star), BuildNameCell));
        linesGrid.Columns.Add(CreateLineColumn("Ilość", new DataGridLength(150), BuildQuantityCell));
        linesGrid.Columns.Add(CreateLineColumn("J.m.", new DataGridLength(80), BuildUnitCell));
        linesGrid.Columns.Add(CreateLineColumn("Cena jednostkowa", new DataGridLength(160), BuildUnitPriceCell));
        linesGrid.Columns.Add(CreateLineColumn("GTU", new DataGridLength(110), BuildGtuCell));
        linesGrid.Columns.Add(CreateLineColumn("VAT", new DataGridLength(100), BuildVatRateCell));

        return linesGrid;
    }

    /// <summary>
    /// Every column uses the same template type; the cell control is built fresh by buildCell for
    /// each cell, and the cell's data context is the row's InvoiceLineEditorViewModel.
    /// </summary>
    private static DataGridTemplateColumn CreateLineColumn(string header, DataGridLength width, Func<Control> buildCell)
    {
        return new DataGridTemplateColumn
        {
            Header = header,
            Width = width,
            CellTemplate = new FuncDataTemplate<InvoiceLineEditorViewModel>((_, _) => buildCell()),
        };
    }

    private DataGrid CreateVatSummaryGrid()
    {
        // IsReadOnly turns off editing, column-only headers hide the row headers, and the
        // 100-pixel height shows the header and a few rows before scrolling.
        var vatGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = true,
            Height = 100,
        };
        vatGrid.Classes.Add("invoiceGrid");
        vatGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("VatSummaries"));

        vatGrid.Styles.Add(CreateColumnHeaderStyle(32d));
        // The class is applied to the cell, so the selector reaches down to the text block inside
        // it to right-align amounts; the 8 pixel right padding keeps figures off the grid line.
        vatGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().Class("rightAlign").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TextBlock.PaddingProperty, new Thickness(0, 0, 8, 0)),
            }
        });

        // The rate column is star-sized, while the three amount columns take 110 pixels each, 330
        // in total.
        vatGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Stawka VAT",
            Binding = new ReflectionBinding("VatRate"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        vatGrid.Columns.Add(CreateAmountColumn("Netto", "Net"));
        vatGrid.Columns.Add(CreateAmountColumn("VAT", "Vat"));
        vatGrid.Columns.Add(CreateAmountColumn("Brutto", "Gross"));

        return vatGrid;
    }

    /// <summary>
    /// Amounts are formatted with N2, for example 1234.5 shown as "1 234,50" under a Polish culture
    /// or "1,234.50" under an English one.
    /// </summary>
    private static DataGridTextColumn CreateAmountColumn(string header, string path)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new ReflectionBinding(path) { StringFormat = "{0:N2}" },
            Width = new DataGridLength(110),
        };
        // Every cell of an amount column gets rightAlign, which the descendant style in
        // CreateVatSummaryGrid matches; the rate column lacks the class and stays left-aligned.
        column.CellStyleClasses.Add("rightAlign");
        return column;
    }

    /// <summary>
    /// Each call returns a new Style, so the two grids own separate instances with their own
    /// minimum heights, 36 for lines and 32 for VAT.
    /// </summary>
    private static Style CreateColumnHeaderStyle(double minHeight)
    {
        return new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("InvoiceToolbarBrush")),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("SystemControlForegroundBaseMediumBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MinHeightProperty, minHeight),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("InvoiceBorderBrush")),
            }
        };
    }

    private Border CreateTotalsPanel()
    {
        // Only a left line is drawn, dividing the totals from the VAT table, with 18 pixels of
        // padding after it.
        var border = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(18, 0, 0, 0),
        };
        BindResource(border, Border.BorderBrushProperty, "InvoiceBorderBrush");

        var panel = new StackPanel { Spacing = 9 };
        panel.Children.Add(new TextBlock
        {
            Text = "Podsumowanie po korekcie",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        });

        var netValue = CreateBoundText("TotalNet", "{0:N2}");
        netValue.TextAlignment = TextAlignment.Right;
        panel.Children.Add(CreateSummaryRow(CreateMutedText("Netto"), netValue, CreateMutedCurrency()));

        var vatValue = CreateBoundText("TotalVat", "{0:N2}");
        vatValue.TextAlignment = TextAlignment.Right;
        panel.Children.Add(CreateSummaryRow(CreateMutedText("VAT"), vatValue, CreateMutedCurrency()));

        // A 1-pixel-high border filled with the themed border brush serves as the rule between the
        // VAT row and the gross total.
        var divider = new Border { Height = 1, Margin = new Thickness(0, 2, 0, 2) };
        BindResource(divider, Border.BackgroundProperty, "InvoiceBorderBrush");
        panel.Children.Add(divider);

        var grossLabel = new TextBlock { Text = "Brutto", FontSize = 16, FontWeight = FontWeight.SemiBold };
        var grossValue = CreateBoundText("TotalGross", "{0:N2}");
        grossValue.FontSize = 18;
        grossValue.FontWeight = FontWeight.SemiBold;
        grossValue.TextAlignment = TextAlignment.Right;
        // The gross currency is built directly rather than through CreateMutedCurrency, so it
        // keeps the default foreground. Bottom alignment and a 2-pixel margin set it near the
        // baseline of the larger 18-point figure.
        var grossCurrency = CreateBoundText("Currency");
        grossCurrency.FontWeight = FontWeight.SemiBold;
        grossCurrency.VerticalAlignment = VerticalAlignment.Bottom;
        grossCurrency.Margin = new Thickness(0, 0, 0, 2);
        panel.Children.Add(CreateSummaryRow(grossLabel, grossValue, grossCurrency));

        // OriginalTotalGross and GrossDifference are read from the view model as they are; this
        // view does not compute either.
        var grossBeforeValue = CreateBoundText("OriginalTotalGross", "{0:N2}");
        grossBeforeValue.TextAlignment = TextAlignment.Right;
        BindResource(grossBeforeValue, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        panel.Children.Add(CreateSummaryRow(CreateMutedText("Brutto przed korektą"), grossBeforeValue, CreateMutedCurrency()));

        // The three-part format forces a sign: 12.5 shows "+12.50", -12.5 shows "-12.50", and zero
        // shows "0.00" with no sign.
        var deltaValue = CreateBoundText("GrossDifference", "{0:+#,##0.00;-#,##0.00;0.00}");
        deltaValue.FontWeight = FontWeight.SemiBold;
        deltaValue.TextAlignment = TextAlignment.Right;
        panel.Children.Add(CreateSummaryRow(CreateMutedText("Różnica"), deltaValue, CreateMutedCurrency()));

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// The label goes in the star column without SetColumn because column 0 is the default, and
    /// value and currency follow in Auto columns 6 pixels apart.
    /// </summary>
    private static Grid CreateSummaryRow(Control label, Control value, Control currency)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
        };
        row.Children.Add(label);
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        Grid.SetColumn(currency, 2);
        row.Children.Add(currency);
        return row;
    }

    /// <summary>
    /// Mirrors the header: same surface and border brushes, but with a top line instead of a bottom
    /// one.
    /// </summary>
    private Border CreateFooter()
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 11, 20, 11),
        };
        BindResource(footer, Border.BackgroundProperty, "InvoiceSurfaceBrush");
        BindResource(footer, Border.BorderBrushProperty, "InvoiceBorderBrush");

        // The status text takes the star column and the action stack the Auto column on the right.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var warningPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var warning = CreateBoundText("StatusMessage");
        BindResource(warning, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        warningPanel.Children.Add(warning);
        layout.Children.Add(warningPanel);

        // The vertical stack places the error line above the issue button, 12 pixels apart while
        // the line is visible.
        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12,
        };
        Grid.SetColumn(actionPanel, 1);

        var errorsText = new TextBlock
        {
            Text = "Korekta posiada błędy",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(errorsText, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        // The error line is visible only while HasErrors is true, so it takes no space in the
        // footer otherwise.
        errorsText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasErrors"));
        actionPanel.Children.Add(errorsText);

        var issueButton = new Button
        {
            Content = "Wystaw w KSeF",
            FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Width = 150,
            Height = 36,
        };
        issueButton.Classes.Add("primaryButton");
        // The primary button style fixes a dark foreground; this binding sets the value locally,
        // which outranks the style, so the text follows the theme's high-contrast brush instead.
        BindResource(issueButton, TemplatedControl.ForegroundProperty, "SystemControlForegroundBaseHighBrush");
        // The footer button is bound to CreateCorrectionCommand, so enabling and running it
        // are decided by that command on the view model.
        issueButton.Bind(Button.CommandProperty, new ReflectionBinding("CreateCorrectionCommand"));
        actionPanel.Children.Add(issueButton);

        layout.Children.Add(actionPanel);
        footer.Child = layout;
        return footer;
    }

    /// <summary>
    /// The section class supplies padding, border and background from the style in AddStyles.
    /// </summary>
    private static Border CreateSection(Control content)
    {
        var section = new Border { Child = content };
        section.Classes.Add("section");
        return section;
    }

    private static TextBlock CreateSectionTitle(string text)
    {
        var title = new TextBlock { Text = text };
        title.Classes.Add("sectionTitle");
        return title;
    }

    private static TextBlock CreateFieldLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("fieldLabel");
        return label;
    }

    /// <summary>
    /// Callers that size or place a field set the grid column or width on the returned panel, so
    /// the label moves with its field.
    /// </summary>
    private static StackPanel CreateLabeledField(string label, Control field)
    {
        var panel = new StackPanel();
        panel.Children.Add(CreateFieldLabel(label));
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>
    /// With twoWay false the binding keeps its default mode, which for TextBox.Text in Avalonia is
    /// two-way unless overridden.
    /// </summary>
    private static TextBox CreateInvoiceField(string path, bool twoWay, string? placeholder = null)
    {
        var textBox = new TextBox();
        textBox.Classes.Add("invoiceField");
        // Only the optional fields pass a placeholder.
        if (placeholder != null)
        {
            textBox.PlaceholderText = placeholder;
        }

        var binding = new ReflectionBinding(path);
        if (twoWay)
        {
            binding.Mode = BindingMode.TwoWay;
        }

        textBox.Bind(TextBox.TextProperty, binding);
        return textBox;
    }

    /// <summary>
    /// TextBlock.Text binds one way. Without a format the value uses its default text conversion,
    /// as Currency and StatusMessage do.
    /// </summary>
    private static TextBlock CreateBoundText(string path, string? stringFormat = null)
    {
        var textBlock = new TextBlock();
        var binding = new ReflectionBinding(path);
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }

        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }

    private static TextBlock CreateMutedText(string text)
    {
        var textBlock = new TextBlock { Text = text };
        BindResource(textBlock, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        return textBlock;
    }

    /// <summary>
    /// Each call builds a new text block, because a control can have only one parent and every
    /// summary row needs its own currency label.
    /// </summary>
    private static TextBlock CreateMutedCurrency()
    {
        var currency = CreateBoundText("Currency");
        BindResource(currency, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        return currency;
    }

    /// <summary>
    /// The observable is taken from the target, so the key resolves through the target's own tree
    /// and theme and keeps updating when the resource or theme changes.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Setters are given a dynamic resource extension rather than a fixed brush so styled values
    /// follow theme changes after the style is applied.
    /// </summary>
    private static DynamicResourceExtension DynamicResource(string key) => new(key);
}
