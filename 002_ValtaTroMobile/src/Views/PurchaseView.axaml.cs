/*
 * Builds the supplier-invoice screen entirely in code: InitializeComponent adds the view's styles,
 * assembles the control tree and attaches a name scope that holds the payment column. Data reaches
 * the controls through bindings by property name on the inherited DataContext, and most colours
 * come from resource keys through Dyn, so they follow the current theme. Style selectors on the
 * view's own compact and wide classes drive the layout: compact tightens padding and stacks the
 * invoice fields, and wide moves the payment column beside the main one. Two overlay layers, one
 * for picking a supplier and one for editing a line, sit over the scrolling content and show only
 * while the matching view-model flags are true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ValtaTro.Mobile.ViewModels;
using Warehouse.Business.Entities;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// The supplier-invoice screen: the supplier, the item search, the lines, the invoice number / date / note,
/// the total and the payment. The supplier picker and the line editor open over it.
/// </summary>
public partial class PurchaseView : UserControl
{
	/// <summary>
	/// InitializeComponent runs first, so the view is fully built when it is passed to
	/// Adaptive.Watch.
	/// </summary>
	public PurchaseView()
	{
		InitializeComponent();
		Adaptive.Watch(this);
	}

	/// <summary>
	/// Styles are added before the content is built, so they are in place when the controls join
	/// the view. The name scope is attached only after the tree exists and is then marked complete.
	/// </summary>
	private void InitializeComponent()
	{
		var names = new NameScope();
		this.Bind(BackgroundProperty, Dyn("AppBg"));
		AddStyles();
		Content = BuildContent(names);
		NameScope.SetNameScope(this, names);
		names.Complete();
	}

	/// <summary>
	/// Wraps a resource key so a control can bind to it. The resource is found from the control's
	/// place in the tree and read again when it changes.
	/// </summary>
	private static DynamicResourceExtension Dyn(string key) => new(key);

	/// <summary>
	/// Looks the geometry up once, at build time, in the application resources. With no current
	/// application, or a key that does not resolve to a Geometry, the path gets no data and draws
	/// nothing. Unlike Dyn, this lookup does not follow later resource changes.
	/// </summary>
	private static Path Icon(string key) => new() { Data = Application.Current?.FindResource(key) as Geometry };

	private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
	{
		// The translation extension is asked for its value with no service provider.
		var value = new TExtension { Key = key }.ProvideValue(null!);
		// A binding is attached so the target keeps following it. Any other value is set once as a
		// plain value.
		if (value is BindingBase binding)
			target.Bind(property, binding);
		else
			target.SetValue(property, value);
	}

	private void AddStyles()
	{
		// Cards get a 12 bottom margin, so stacked cards keep a gap between them.
		Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
		{
			Setters =
			{
				new Setter(Border.BackgroundProperty, Dyn("Card")),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
				new Setter(Decorator.PaddingProperty, new Thickness(14)),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 12)),
			}
		});
		// Added after the base card style, so on a compact view this setter wins and card padding
		// drops from 14 to 10.
		Styles.Add(new Style(x => x.OfType<PurchaseView>().Class("compact").Descendant().OfType<Border>().Class("card"))
		{
			Setters = { new Setter(Decorator.PaddingProperty, new Thickness(10)) }
		});
		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("title"))
		{
			Setters =
			{
				new Setter(TextBlock.ForegroundProperty, Dyn("Ink")),
				new Setter(TextBlock.FontSizeProperty, 17d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
		{
			Setters =
			{
				new Setter(TextBlock.ForegroundProperty, Dyn("InkMuted")),
				new Setter(TextBlock.FontSizeProperty, 12d),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 0, 2)),
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
		{
			Setters =
			{
				new Setter(TextBlock.ForegroundProperty, Dyn("InkMuted")),
				new Setter(TextBlock.FontSizeProperty, 13d),
				new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
			}
		});
		// Applies to every text box in the view. The search style added after it overrides these
		// setters for the search box.
		Styles.Add(new Style(x => x.OfType<TextBox>())
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Dyn("Field")),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("Ink")),
				new Setter(TemplatedControl.FontSizeProperty, 15d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
		{
			Setters =
			{
				new Setter(TemplatedControl.FontSizeProperty, 16d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
				new Setter(TemplatedControl.BackgroundProperty, Dyn("SearchBg")),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("SearchInk")),
			}
		});

		// The search box keeps its own colours when pointed at or focused, in each theme, as the inventory's does.
		Styles.Add(InventoryView.SearchColours());

		// Result rows are transparent and stretch to full width, so the whole row is touchable and
		// the code can sit at the right edge.
		Styles.Add(new Style(x => x.OfType<Button>().Class("result"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("Ink")),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(8)),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
			}
		});
		// Line rows use the ticket key colours, with a 6 gap below each row.
		Styles.Add(new Style(x => x.OfType<Button>().Class("line"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Dyn("TicketKey")),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("TicketInk")),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10)),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
			}
		});
		// Payment-type buttons keep an 8 right and bottom margin, which spaces them inside the
		// wrapping panel.
		Styles.Add(new Style(x => x.OfType<Button>().Class("type"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Dyn("Key")),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("InkSoft")),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10)),
				new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Dyn("Pay")),
				new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
				new Setter(TemplatedControl.FontSizeProperty, 17d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 14)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			}
		});
		Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Dyn("Key")),
				new Setter(TemplatedControl.ForegroundProperty, Dyn("InkSoft")),
				new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
				new Setter(TemplatedControl.FontSizeProperty, 16d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 12)),
				new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
				new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
			}
		});
		// Invoice number and date sit side by side in two equal columns by default.
		Styles.Add(new Style(x => x.OfType<UniformGrid>().Class("pair"))
		{
			Setters = { new Setter(UniformGrid.ColumnsProperty, 2) }
		});
		// On a compact view the pair collapses to one column, so the date field goes below the
		// number field.
		Styles.Add(new Style(x => x.OfType<PurchaseView>().Class("compact").Descendant().OfType<UniformGrid>().Class("pair"))
		{
			Setters = { new Setter(UniformGrid.ColumnsProperty, 1) }
		});
		// Each field stack in the pair gets an 8 right margin, which keeps the two side-by-side
		// boxes apart.
		Styles.Add(new Style(x => x.OfType<UniformGrid>().Class("pair").Child().OfType<StackPanel>())
		{
			Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)) }
		});
		// Once stacked in one column the gap is not needed, so the margin drops to zero and both
		// fields use the full width.
		Styles.Add(new Style(x => x.OfType<PurchaseView>().Class("compact").Descendant().OfType<UniformGrid>().Class("pair").Child().OfType<StackPanel>())
		{
			Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0)) }
		});
		// In the wide layout the stack named "pay" moves to column 1 of row 0 at a fixed 400
		// width. The main column keeps the remaining star width beside it.
		Styles.Add(new Style(x => x.OfType<PurchaseView>().Class("wide").Descendant().OfType<StackPanel>().Name("pay"))
		{
			Setters =
			{
				new Setter(Grid.ColumnProperty, 1),
				new Setter(Grid.RowProperty, 0),
				new Setter(Layoutable.WidthProperty, 400d),
				new Setter(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0)),
			}
		});
		Styles.Add(new Style(x => x.OfType<Border>().Class("scrim"))
		{
			Setters =
			{
				new Setter(Border.BackgroundProperty, Dyn("Scrim")),
				new Setter(Decorator.PaddingProperty, new Thickness(16)),
			}
		});
		// On compact views the overlays keep only 8 padding, leaving more room for the picker and
		// the editor.
		Styles.Add(new Style(x => x.OfType<PurchaseView>().Class("compact").Descendant().OfType<Border>().Class("scrim"))
		{
			Setters = { new Setter(Decorator.PaddingProperty, new Thickness(8)) }
		});
	}

	private Control BuildContent(NameScope names)
	{
		// The header takes only the height it needs, and the body fills the rest.
		var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

		var header = BuildHeader();
		Grid.SetRow(header, 0);
		root.Children.Add(header);

		// A plain Panel lets the scroller and both scrims share one cell. The scrims, added later,
		// draw over the scroller.
		var body = new Panel();
		Grid.SetRow(body, 1);
		root.Children.Add(body);

		// With horizontal scrolling disabled, the content is measured to the viewport width, so
		// long text trims or wraps instead of scrolling sideways.
		var scroller = new ScrollViewer
		{
			Padding = new Thickness(12),
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
		};
		body.Children.Add(scroller);

		// By default main sits in row 0 and pay in row 1 of column 0, so on narrow screens payment
		// follows the lines. The Auto column stays empty and takes no width until the wide style
		// moves pay into it.
		var layout = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			RowDefinitions = new RowDefinitions("Auto,Auto"),
		};
		scroller.Content = layout;

		var main = BuildMain();
		Grid.SetColumn(main, 0);
		Grid.SetRow(main, 0);
		layout.Children.Add(main);

		var pay = BuildPay();
		// The Name is what the wide style's selector matches. Registering it in the scope also
		// makes it findable by name.
		pay.Name = "pay";
		names.Register("pay", pay);
		// At style priority, so the wide layout's style can move it beside the main column.
		pay.SetValue(Grid.ColumnProperty, 0, BindingPriority.Style);
		pay.SetValue(Grid.RowProperty, 1, BindingPriority.Style);
		layout.Children.Add(pay);

		// This scrim covers the whole body while IsPickingPartner is true. The picker's
		// DataContext is the view model's PartnerPicker object.
		var partnerScrim = new Border { Classes = { "scrim" } };
		partnerScrim.Bind(IsVisibleProperty, new Binding("IsPickingPartner"));
		var partnerPicker = new PartnerPickerView();
		partnerPicker.Bind(DataContextProperty, new Binding("PartnerPicker"));
		partnerScrim.Child = partnerPicker;
		body.Children.Add(partnerScrim);

		// Same pattern for the line editor, shown while IsEditingLine is true and bound to
		// LineEditor.
		var editorScrim = new Border { Classes = { "scrim" } };
		editorScrim.Bind(IsVisibleProperty, new Binding("IsEditingLine"));
		var lineEditor = new LineEditorView();
		lineEditor.Bind(DataContextProperty, new Binding("LineEditor"));
		editorScrim.Child = lineEditor;
		body.Children.Add(editorScrim);

		return root;
	}

	private static Button RoundButton(string command, string tip, Control content)
	{
		// The command is bound by name on the button's inherited DataContext, and the tooltip text
		// goes through Translate.
		var button = new Button { Classes = { "round" }, Content = content };
		button.Bind(Button.CommandProperty, new Binding(command));
		Translate(button, ToolTip.TipProperty, tip);
		return button;
	}

	private static Control BuildHeader()
	{
		var header = new Border { Classes = { "header" } };
		header.Bind(Border.BackgroundProperty, Dyn("Chrome"));

		// The titles stack is added last, so with DockPanel's default last-child fill it takes the
		// room left beside the actions.
		var dock = new DockPanel();
		header.Child = dock;

		var actions = new StackPanel
		{
			Classes = { "actions" },
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
		};
		dock.Children.Add(actions);

		actions.Children.Add(RoundButton("GoToSaleCommand", "The sale", Icon("IconStore")));

		// Both icons sit in one Panel. The sun is bound to the negated IsDarkTheme and the moon to
		// IsDarkTheme, so exactly one of them shows.
		var themeIcons = new Panel();
		var sun = Icon("IconSun");
		sun.Bind(IsVisibleProperty, new Binding("!IsDarkTheme"));
		themeIcons.Children.Add(sun);
		var moon = Icon("IconMoon");
		moon.Bind(IsVisibleProperty, new Binding("IsDarkTheme"));
		themeIcons.Children.Add(moon);
		actions.Children.Add(RoundButton("ToggleThemeCommand", "Light or dark", themeIcons));

		actions.Children.Add(RoundButton("LogoutCommand", "Exit", Icon("IconLogout")));

		var titles = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
		dock.Children.Add(titles);

		var title = new TextBlock
		{
			Foreground = Brushes.White,
			FontSize = 15,
			FontWeight = FontWeight.Bold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		// Three runs form one trimmed line, such as "Purchases · " followed by the location name.
		// The location is drawn lighter, in weight and colour, than the section word.
		var section = new Run();
		Translate(section, Run.TextProperty, "Purchases");
		var separator = new Run { Text = " · " };
		separator.Bind(TextElement.ForegroundProperty, Dyn("ChromeInk"));
		var location = new Run();
		location.Bind(Run.TextProperty, new Binding("LocationName"));
		location.FontWeight = FontWeight.Normal;
		location.Bind(TextElement.ForegroundProperty, Dyn("ChromeInk"));
		title.Inlines = new InlineCollection { section, separator, location };
		titles.Children.Add(title);

		// The VAT notice line shows only while HasVatNotice is true.
		var vat = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
		vat.Bind(TextBlock.TextProperty, new Binding("VatNotice"));
		vat.Bind(TextBlock.ForegroundProperty, Dyn("Vat"));
		vat.Bind(IsVisibleProperty, new Binding("HasVatNotice"));
		titles.Children.Add(vat);

		return header;
	}

	private Control BuildMain()
	{
		// Main column, top to bottom: status, busy bar, promo, supplier, search with results, and
		// the lines.
		var main = new StackPanel();

		var status = new TextBlock { Classes = { "muted" }, Margin = new Thickness(2, 0, 2, 8) };
		status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
		main.Children.Add(status);

		// An indeterminate bar shows no amount, only that work is running while IsBusy is true.
		var progress = new ProgressBar { IsIndeterminate = true };
		progress.Bind(IsVisibleProperty, new Binding("IsBusy"));
		progress.Bind(ForegroundProperty, Dyn("Link"));
		progress.Bind(BackgroundProperty, Dyn("ChromeButton"));
		progress.Height = 4;
		progress.Margin = new Thickness(0, 0, 0, 10);
		main.Children.Add(progress);

		// The promo card gets its DataContext from Promo, and the outer panel alone decides
		// whether it shows, through HasPromo.
		var promoPanel = new Panel();
		promoPanel.Bind(IsVisibleProperty, new Binding("HasPromo"));
		var promo = new PromoCard();
		promo.Bind(DataContextProperty, new Binding("Promo"));
		promoPanel.Children.Add(promo);
		main.Children.Add(promoPanel);

		var supplierCard = new Border { Classes = { "card" } };
		var supplierStack = new StackPanel();
		supplierCard.Child = supplierStack;
		var supplierTitle = new TextBlock { Classes = { "title" } };
		Translate(supplierTitle, TextBlock.TextProperty, "Supplier");
		supplierStack.Children.Add(supplierTitle);
		// Touching the supplier name runs PickPartnerCommand, which is what the partner overlay's
		// IsPickingPartner flag is tied to.
		var supplierButton = new Button();
		supplierButton.Bind(Button.CommandProperty, new Binding("PickPartnerCommand"));
		supplierButton.Bind(BackgroundProperty, Dyn("Key"));
		supplierButton.Bind(ForegroundProperty, Dyn("Ink"));
		supplierButton.Padding = new Thickness(12, 10);
		supplierButton.CornerRadius = new CornerRadius(10);
		supplierButton.HorizontalAlignment = HorizontalAlignment.Stretch;
		supplierButton.HorizontalContentAlignment = HorizontalAlignment.Left;
		var supplierName = new TextBlock
		{
			FontSize = 15,
			FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		supplierName.Bind(TextBlock.TextProperty, new Binding("PartnerName"));
		supplierButton.Content = supplierName;
		supplierStack.Children.Add(supplierButton);
		main.Children.Add(supplierCard);

		var searchCard = new Border
		{
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(8),
			Margin = new Thickness(0, 0, 0, 12),
		};
		searchCard.Bind(Border.BackgroundProperty, Dyn("Chrome"));
		var searchStack = new StackPanel();
		searchCard.Child = searchStack;

		var search = new TextBox { Classes = { "search" } };
		search.Bind(TextBox.TextProperty, new Binding("SearchText"));
		Translate(search, TextBox.WatermarkProperty, "Search by name, code or barcode");
		// A KeyBinding is not a child control, so its command is reached through the text box's
		// DataContext by setting the text box as the binding Source.
		var enter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
		enter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SearchCommand") { Source = search });
		search.KeyBindings.Add(enter);
		searchStack.Children.Add(search);

		var resultsBorder = new Border
		{
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(4),
			Margin = new Thickness(0, 6, 0, 0),
		};
		resultsBorder.Bind(Border.BackgroundProperty, Dyn("Card"));
		// The results panel shows only while HasResults is true, so an empty search leaves no
		// blank card.
		resultsBorder.Bind(IsVisibleProperty, new Binding("HasResults"));
		var results = new ItemsControl();
		results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Results"));
		// A fresh row is built for each found Item, and that Item becomes the row's DataContext.
		results.ItemTemplate = new FuncDataTemplate<Item>((_, _) => BuildResultRow());
		resultsBorder.Child = results;
		searchStack.Children.Add(resultsBorder);
		main.Children.Add(searchCard);

		var linesCard = new Border { Classes = { "card" } };
		// A locally bound background outranks the card style's setter, so this card takes the
		// ticket colour instead of Card.
		linesCard.Bind(Border.BackgroundProperty, Dyn("Ticket"));
		var linesStack = new StackPanel();
		linesCard.Child = linesStack;
		var linesTitle = new TextBlock { Classes = { "title" } };
		Translate(linesTitle, TextBlock.TextProperty, "Lines");
		linesTitle.Bind(TextBlock.ForegroundProperty, Dyn("TicketInkSoft"));
		linesStack.Children.Add(linesTitle);
		var empty = new TextBlock();
		Translate(empty, TextBlock.TextProperty, "Nothing yet: search an item and touch it.");
		empty.Bind(TextBlock.ForegroundProperty, Dyn("TicketInkMuted"));
		empty.FontSize = 13;
		empty.TextWrapping = TextWrapping.Wrap;
		// The hint shows only while HasLines is false. The list below stays in place but simply
		// has no rows.
		empty.Bind(IsVisibleProperty, new Binding("!HasLines"));
		linesStack.Children.Add(empty);
		var lines = new ItemsControl();
		lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
		// Each PurchaseLineRow becomes its own line button, with the row as that button's
		// DataContext.
		lines.ItemTemplate = new FuncDataTemplate<PurchaseLineRow>((_, _) => BuildLineRow());
		linesStack.Children.Add(lines);
		main.Children.Add(linesCard);

		return main;
	}

	private StackPanel BuildPay()
	{
		// Payment column: the invoice card (number, date, note), then the total, payment types,
		// the pay buttons and any error.
		var pay = new StackPanel();

		var invoiceCard = new Border { Classes = { "card" } };
		var invoiceStack = new StackPanel();
		invoiceCard.Child = invoiceStack;
		var invoiceTitle = new TextBlock { Classes = { "title" } };
		Translate(invoiceTitle, TextBlock.TextProperty, "Supplier invoice");
		invoiceStack.Children.Add(invoiceTitle);

		var pair = new UniformGrid { Classes = { "pair" } };
		invoiceStack.Children.Add(pair);

		var numberStack = new StackPanel();
		var numberLabel = new TextBlock { Classes = { "label" } };
		Translate(numberLabel, TextBlock.TextProperty, "Invoice number");
		numberStack.Children.Add(numberLabel);
		var number = new TextBox();
		number.Bind(TextBox.TextProperty, new Binding("InvoiceNumber"));
		Translate(number, TextBox.WatermarkProperty, "Blank: none");
		numberStack.Children.Add(number);
		pair.Children.Add(numberStack);

		var dateStack = new StackPanel();
		var dateLabel = new TextBlock { Classes = { "label" } };
		Translate(dateLabel, TextBlock.TextProperty, "Invoice date");
		dateStack.Children.Add(dateLabel);
		var date = new TextBox();
		date.Bind(TextBox.TextProperty, new Binding("InvoiceDate"));
		// The date watermark comes from the view model's InvoiceDateHint rather than a translation
		// key.
		date.Bind(TextBox.WatermarkProperty, new Binding("InvoiceDateHint"));
		dateStack.Children.Add(date);
		pair.Children.Add(dateStack);

		var noteLabel = new TextBlock { Classes = { "label" } };
		Translate(noteLabel, TextBlock.TextProperty, "Note");
		invoiceStack.Children.Add(noteLabel);
		var note = new TextBox();
		note.Bind(TextBox.TextProperty, new Binding("Note"));
		// The note box accepts at most 255 characters of typed or pasted text.
		note.MaxLength = 255;
		invoiceStack.Children.Add(note);
		pay.Children.Add(invoiceCard);

		var payCard = new Border { Classes = { "card" } };
		var payStack = new StackPanel();
		payCard.Child = payStack;

		var totalRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(0, 0, 0, 8),
		};
		var totalLabel = new TextBlock { Classes = { "title" } };
		Grid.SetColumn(totalLabel, 0);
		Translate(totalLabel, TextBlock.TextProperty, "Total");
		// Clears the title style's 8 bottom margin so the label lines up with the large total
		// beside it.
		totalLabel.Margin = new Thickness(0);
		totalLabel.VerticalAlignment = VerticalAlignment.Center;
		totalRow.Children.Add(totalLabel);
		var total = new TextBlock();
		Grid.SetColumn(total, 1);
		total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
		total.Bind(TextBlock.ForegroundProperty, Dyn("Ink"));
		total.FontSize = 22;
		total.FontWeight = FontWeight.Bold;
		totalRow.Children.Add(total);
		payStack.Children.Add(totalRow);

		var paidBy = new TextBlock();
		Translate(paidBy, TextBlock.TextProperty, "Paid now by:");
		paidBy.Classes.Add("muted");
		paidBy.Margin = new Thickness(0, 0, 0, 6);
		payStack.Children.Add(paidBy);

		var paymentTypes = new ItemsControl();
		paymentTypes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PaymentTypes"));
		// Each instance of the items control gets its own new WrapPanel from this template.
		paymentTypes.ItemsPanel = new FuncTemplate<Panel?>(() => BuildPaymentTypesPanel());
		paymentTypes.ItemTemplate = new FuncDataTemplate<PaymentType>((_, _) => BuildPaymentTypeButton());
		payStack.Children.Add(paymentTypes);

		var chosen = new TextBlock { FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
		chosen.Bind(TextBlock.ForegroundProperty, Dyn("Link"));
		var byLabel = new Run();
		Translate(byLabel, Run.TextProperty, "By: ");
		var byName = new Run();
		// The second run shows the chosen type's name, so the line reads "By: " followed by that
		// name.
		byName.Bind(Run.TextProperty, new Binding("SelectedPaymentType.Name"));
		byName.FontWeight = FontWeight.SemiBold;
		chosen.Inlines = new InlineCollection { byLabel, byName };
		payStack.Children.Add(chosen);

		var payNow = new Button { Classes = { "primary" } };
		payNow.Bind(Button.CommandProperty, new Binding("PayCommand"));
		var payNowText = new TextBlock();
		var payNowLabel = new Run();
		Translate(payNowLabel, Run.TextProperty, "Pay now ");
		var payNowTotal = new Run();
		// The button repeats the total: if TotalText is "12.50", it reads "Pay now 12.50".
		payNowTotal.Bind(Run.TextProperty, new Binding("TotalText"));
		payNowText.Inlines = new InlineCollection { payNowLabel, payNowTotal };
		payNow.Content = payNowText;
		payStack.Children.Add(payNow);

		// A second way to finish the purchase, bound to OnCreditCommand instead of PayCommand.
		var onCredit = new Button { Classes = { "secondary" } };
		Translate(onCredit, ContentControl.ContentProperty, "On credit");
		onCredit.Bind(Button.CommandProperty, new Binding("OnCreditCommand"));
		onCredit.Margin = new Thickness(0, 8, 0, 0);
		payStack.Children.Add(onCredit);

		// Errors show only while HasError is true, wrapping under the buttons in the danger
		// colour.
		var error = new TextBlock();
		error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
		error.Bind(IsVisibleProperty, new Binding("HasError"));
		error.Bind(TextBlock.ForegroundProperty, Dyn("Danger"));
		error.FontSize = 14;
		error.TextWrapping = TextWrapping.Wrap;
		error.Margin = new Thickness(0, 8, 0, 0);
		payStack.Children.Add(error);
		pay.Children.Add(payCard);

		return pay;
	}

	/// <summary>A found item: its name and code; touching it adds one to the lines.</summary>
	private static Control BuildResultRow()
	{
		var button = new Button { Classes = { "result" } };
		// The row's DataContext is the Item, so the command is taken from the enclosing
		// ItemsControl's DataContext. The "." parameter then passes the touched Item itself to
		// AddItemCommand.
		button.Bind(Button.CommandProperty, new Binding("DataContext.AddItemCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
		button.Bind(Button.CommandParameterProperty, new Binding("."));
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		var name = new TextBlock { FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis };
		name.Bind(TextBlock.TextProperty, new Binding("Name"));
		row.Children.Add(name);
		var code = new TextBlock { Classes = { "muted" }, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		code.Bind(TextBlock.TextProperty, new Binding("Code"));
		Grid.SetColumn(code, 1);
		row.Children.Add(code);
		button.Content = row;
		return button;
	}

	/// <summary>A line: the item, how many at what cost, and its total; touching it opens the line editor.</summary>
	private static Control BuildLineRow()
	{
		var button = new Button { Classes = { "line" } };
		// Unlike result rows, the command lives on the line row itself, so each line carries its
		// own EditCommand.
		button.Bind(Button.CommandProperty, new Binding("EditCommand"));
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		var left = new StackPanel();
		var name = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
		name.Bind(TextBlock.TextProperty, new Binding("Name"));
		left.Children.Add(name);
		var detail = new TextBlock { FontSize = 13 };
		detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
		detail.Bind(TextBlock.ForegroundProperty, Dyn("TicketInkMuted"));
		left.Children.Add(detail);
		row.Children.Add(left);
		var total = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
		total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
		Grid.SetColumn(total, 1);
		row.Children.Add(total);
		button.Content = row;
		return button;
	}

	/// <summary>
	/// Payment-type buttons flow left to right and wrap onto new rows when the column is too
	/// narrow.
	/// </summary>
	private static Panel BuildPaymentTypesPanel() => new WrapPanel();

	/// <summary>A payment type the purchase can be paid with now.</summary>
	private static Control BuildPaymentTypeButton()
	{
		var button = new Button { Classes = { "type" } };
		button.Bind(ContentControl.ContentProperty, new Binding("Name"));
		// Same lookup as in result rows: the command comes from the ItemsControl's DataContext,
		// and the PaymentType itself is the parameter.
		button.Bind(Button.CommandProperty, new Binding("DataContext.SelectPaymentTypeCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
		button.Bind(Button.CommandParameterProperty, new Binding("."));
		return button;
	}
}
