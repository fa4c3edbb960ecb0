using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ValtaTro.Mobile.Services;
using ValtaTro.Mobile.ViewModels;
using Warehouse.Business.Models;

namespace ValtaTro.Mobile.Views;

public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();

    /// <summary>Item template for one SKU line in the inventory list.</summary>
    internal static readonly FuncDataTemplate<SkuModel> SkuLineTemplate =
        new((_, _) => BuildSkuLine());

    /// <summary>Open the SKU editor sheet for <paramref name="sku"/>. Uses DataContext
    /// (the VM) rather than a captured field so the closure doesn't hold a stale ref
    /// across tab visits.</summary>
    internal async void OpenEditor(SkuModel sku, bool createMode)
    {
        if (DataContext is not InventoryViewModel vm) return;
        var editorVm = new SkuEditorViewModel(
            sku,
            productService:        vm.ProductService,
            priceLevelService:     vm.PriceLevelService,
            catalogService:        vm.CatalogService,
            companyId:             App.Default.CompanyId,
            terminalId:            App.Default.TerminalId,
            createMode:            createMode,
            notifyCatalogChanged:  () => _ = vm.RefreshAsync(),
            onClose:               null!);     // replaced after construction
        var sheet = new SkuEditorSheet { DataContext = editorVm };
        editorVm.OnClose = async saved =>
        {
            await CloseSheetAsync();
            _ = saved;     // VM already triggers RefreshAsync via notifyCatalogChanged
        };
        await OpenSheetAsync(sheet);
    }

    private void OnBackdropTapped(object? s, TappedEventArgs e)
        => _ = CloseSheetAsync();

    /// <summary>A tappable line: name and price on top, cost underneath.
    /// The command comes from the view's own view model, the parameter is the SKU.</summary>
    private static Control BuildSkuLine()
    {
        var line = new Button();
        line.Classes.Add("line");
        line.Bind(Button.CommandProperty, new Binding("DataContext.EditSkuCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        line.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        line.Content = grid;

        var name = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(name, 0);
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var price = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetRow(price, 0);
        Grid.SetColumn(price, 1);
        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        grid.Children.Add(price);

        var cost = new TextBlock { FontSize = 13 };
        Grid.SetRow(cost, 1);
        Grid.SetColumn(cost, 0);
        Grid.SetColumnSpan(cost, 2);
        cost.Bind(TextBlock.ForegroundProperty, cost.GetResourceObservable("TicketInkMuted"));

        var costValue = new Run();
        costValue.Bind(Run.TextProperty, new Binding("CostText"));
        cost.Inlines!.Add(costValue);
        cost.Inlines.Add(new Run { Text = " " });

        var atCost = new Run();
        switch (new TExtension { Key = "at cost" }.ProvideValue(null!))
        {
            case BindingBase binding:
                atCost.Bind(Run.TextProperty, binding);
                break;
            case var text:
                atCost.Text = text?.ToString();
                break;
        }
        cost.Inlines.Add(atCost);
        grid.Children.Add(cost);

        return line;
    }
}
