using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// Counting tool: expected-vs-counted lines. Wired from
/// <see cref="ViewModels.InventoryViewModel"/>.
/// </summary>
public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();

    /// <summary>One count line: name, remaining amount or a tick, and the expected/counted details.</summary>
    private static Control BuildLine()
    {
        var line = new Button { Classes = { "line" } };
        line.Bind(Button.CommandProperty, new Binding("DataContext.SelectLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        line.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        line.Content = grid;

        var name = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(name, 0);
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var remaining = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetRow(remaining, 0);
        Grid.SetColumn(remaining, 1);
        remaining.Bind(TextBlock.TextProperty, new Binding("Remaining"));
        remaining.Bind(Visual.IsVisibleProperty, new Binding("!IsComplete"));
        grid.Children.Add(remaining);

        var done = new TextBlock
        {
            Text = "✓",
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetRow(done, 0);
        Grid.SetColumn(done, 1);
        done.Bind(Visual.IsVisibleProperty, new Binding("IsComplete"));
        grid.Children.Add(done);

        var details = new TextBlock { FontSize = 13 };
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 0);
        Grid.SetColumnSpan(details, 2);
        details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TicketInkMuted"));

        var expectedLabel = new Run();
        SetLocalized(expectedLabel, "Expected ");
        details.Inlines!.Add(expectedLabel);

        var expected = new Run();
        expected.Bind(Run.TextProperty, new Binding("Expected"));
        details.Inlines.Add(expected);

        details.Inlines.Add(new Run { Text = " · " });

        var countedLabel = new Run();
        SetLocalized(countedLabel, "counted ");
        details.Inlines.Add(countedLabel);

        var counted = new Run();
        counted.Bind(Run.TextProperty, new Binding("Counted"));
        details.Inlines.Add(counted);

        grid.Children.Add(details);

        return line;
    }

    private static void SetLocalized(Run run, string key)
    {
        var value = new TExtension { Key = key }.ProvideValue(null!);
        if (value is BindingBase binding)
            run.Bind(Run.TextProperty, binding);
        else
            run.Text = value as string;
    }
}
