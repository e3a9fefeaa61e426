/*
 * Builds the dashboard page's whole visual tree in code. InitializeComponent first adds the
 * page-level styles, then creates the header, the notice cards, the stat tiles, the order grid and
 * the customer menu link card. Each element that the rest of the partial class refers to is
 * created through Named, which registers it in one NameScope and stores it in the matching
 * internal field. Brushes and fonts are looked up from application resources once, when each
 * control is built, rather than bound. Button clicks, the history ComboBox and the order grid
 * selection are wired to handler methods of this partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ManagerDesktop.Ava.Pages;

public partial class DashboardPage : UserControl
{
    /// <summary>
    /// These fields hold null! until InitializeComponent assigns them, so any code that reads them
    /// must run after it.
    /// </summary>
    internal StackPanel PanelHeaderRestaurant = null!;
    internal TextBlock TxtRestaurantName = null!;
    internal TextBlock TxtRestaurantUrl = null!;
    internal Button BtnCopyRestaurantUrl = null!;
    internal TextBlock TxtSub = null!;
    internal Border PanelEmailUnverified = null!;
    internal Border PanelNotStarted = null!;
    internal Button BtnNotStartedServices = null!;
    internal Border PanelInactive = null!;
    internal Button BtnInactiveServices = null!;
    internal StackPanel PanelContent = null!;
    internal Border PanelServiceStop = null!;
    internal TextBlock TxtServiceStopAt = null!;
    internal TextBlock StatWaiting = null!;
    internal TextBlock StatCooking = null!;
    internal TextBlock StatItemReady = null!;
    internal TextBlock StatDelivering = null!;
    internal TextBlock StatServed = null!;
    internal Button BtnInProgress = null!;
    internal TextBlock StatInProgress = null!;
    internal Button BtnComplete = null!;
    internal TextBlock StatComplete = null!;
    internal Button BtnPaid = null!;
    internal TextBlock StatPaid = null!;
    internal TextBlock StatRevPending = null!;
    internal TextBlock StatRevPaid = null!;
    internal ComboBox CboHistory = null!;
    internal TextBlock HistOrders = null!;
    internal TextBlock HistCancelled = null!;
    internal TextBlock HistRevenue = null!;
    internal TextBlock HistDishes = null!;
    internal Border OrderListPanel = null!;
    internal TextBlock OrderListCount = null!;
    internal TextBlock OrderListTitle = null!;
    internal DataGrid GridOrders = null!;
    internal StackPanel PanelEmpty = null!;
    internal TextBlock TxtMenuError = null!;
    internal TextBlock TxtMenuLoading = null!;
    internal StackPanel PanelMenuLink = null!;
    internal Button BtnCopy = null!;
    internal TextBlock TxtMenuUrl = null!;

    /// <summary>
    /// The scope is attached to the page and completed only after every Named call has registered
    /// its element. Registering another name after Complete is not part of this build.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        AddPageStyles();

        var root = new StackPanel();
        Content = root;

        // ---- Header ------------------------------------------------------

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        root.Children.Add(header);

        PanelHeaderRestaurant = Named(scope, "PanelHeaderRestaurant", new StackPanel
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        });
        DockPanel.SetDock(PanelHeaderRestaurant, Dock.Right);
        header.Children.Add(PanelHeaderRestaurant);

        TxtRestaurantName = Named(scope, "TxtRestaurantName", new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Brush("MutedBrush"),
        });
        PanelHeaderRestaurant.Children.Add(TxtRestaurantName);

        var urlRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        PanelHeaderRestaurant.Children.Add(urlRow);

        urlRow.Children.Add(new TextBlock
        {
            Text = "Restaurant URL:",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("MutedBrush"),
        });

        TxtRestaurantUrl = Named(scope, "TxtRestaurantUrl", new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = MonoFont(),
            Foreground = Brush("Text2Brush"),
        });
        urlRow.Children.Add(TxtRestaurantUrl);

        BtnCopyRestaurantUrl = Named(scope, "BtnCopyRestaurantUrl", new Button
        {
            Content = "Copy",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            CornerRadius = new CornerRadius(5),
        });
        BtnCopyRestaurantUrl.Classes.Add("ghost");
        BtnCopyRestaurantUrl.Click += OnCopyRestaurantUrl;
        urlRow.Children.Add(BtnCopyRestaurantUrl);

        var titleStack = new StackPanel();
        header.Children.Add(titleStack);
        titleStack.Children.Add(new TextBlock
        {
            Text = "Dashboard",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
        });

        TxtSub = Named(scope, "TxtSub", new TextBlock
        {
            FontSize = 13,
            Foreground = Brush("Text2Brush"),
            Margin = new Thickness(0, 4, 0, 0),
        });
        titleStack.Children.Add(TxtSub);

        // ---- Notices -----------------------------------------------------

        var unverifiedText = NoticeText();
        unverifiedText.Foreground = Brush("WarningBrush");
        unverifiedText.Text = "You have not verified your email. Please sign in to the web manager, click the Verify Email menu on the left, then click Send Verify Email.";
        PanelEmailUnverified = Named(scope, "PanelEmailUnverified", NoticeCard("✉\uFE0F", unverifiedText));
        root.Children.Add(PanelEmailUnverified);

        BtnNotStartedServices = Named(scope, "BtnNotStartedServices", ServiceLinkButton("service"));
        var notStartedText = NoticeText();
        notStartedText.Inlines!.Add(new Run { Text = "I have not started service, please go to" });
        notStartedText.Inlines.Add(" ");
        notStartedText.Inlines.Add(new InlineUIContainer
        {
            BaselineAlignment = BaselineAlignment.TextBottom,
            Child = BtnNotStartedServices,
        });
        notStartedText.Inlines.Add(" ");
        notStartedText.Inlines.Add(new Run { Text = "to start 30 days free service." });
        PanelNotStarted = Named(scope, "PanelNotStarted", NoticeCard("🚀", notStartedText));
        root.Children.Add(PanelNotStarted);

        BtnInactiveServices = Named(scope, "BtnInactiveServices", ServiceLinkButton("Service"));
        var inactiveText = NoticeText();
        inactiveText.Inlines!.Add(new Run { Text = "Your service is inactive. Please visit the" });
        inactiveText.Inlines.Add(" ");
        inactiveText.Inlines.Add(new InlineUIContainer
        {
            BaselineAlignment = BaselineAlignment.TextBottom,
            Child = BtnInactiveServices,
        });
        inactiveText.Inlines.Add(" ");
        inactiveText.Inlines.Add(new Run { Text = "page to subscribe service." });
        PanelInactive = Named(scope, "PanelInactive", NoticeCard("⚠\uFE0F", inactiveText));
        root.Children.Add(PanelInactive);

        // ---- Content -----------------------------------------------------

        PanelContent = Named(scope, "PanelContent", new StackPanel());
        root.Children.Add(PanelContent);

        PanelServiceStop = Named(scope, "PanelServiceStop", new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0x1AFFC850u),
            BorderBrush = new ImmutableSolidColorBrush(0x4DFFC850u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 24),
        });
        PanelContent.Children.Add(PanelServiceStop);

        var stopRow = new WrapPanel();
        PanelServiceStop.Child = stopRow;
        stopRow.Children.Add(new TextBlock
        {
            Text = "Service will stop at",
            FontSize = 15,
            Foreground = Brush("Text2Brush"),
        });
        TxtServiceStopAt = Named(scope, "TxtServiceStopAt", new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(5, 0, 0, 0),
            Foreground = Brush("TextBrush"),
        });
        stopRow.Children.Add(TxtServiceStopAt);

        // Menu items today
        PanelContent.Children.Add(SectionLabel("MENU ITEMS TODAY"));

        var itemsGrid = new UniformGrid { Rows = 1, Columns = 5, Margin = new Thickness(0, 0, 0, 24) };
        PanelContent.Children.Add(itemsGrid);

        StatWaiting = Named(scope, "StatWaiting", StatValue("—", 28, "WarningBrush"));
        itemsGrid.Children.Add(StatTile("WAITING", StatWaiting, spaced: true));
        StatCooking = Named(scope, "StatCooking", StatValue("—", 28, "InfoBrush"));
        itemsGrid.Children.Add(StatTile("COOKING", StatCooking, spaced: true));
        StatItemReady = Named(scope, "StatItemReady", StatValue("—", 28, "SuccessBrush"));
        itemsGrid.Children.Add(StatTile("READY TO SERVE", StatItemReady, spaced: true));
        StatDelivering = Named(scope, "StatDelivering", StatValue("—", 28, "AccentBrush"));
        itemsGrid.Children.Add(StatTile("DELIVERING", StatDelivering, spaced: true));
        StatServed = Named(scope, "StatServed", StatValue("—", 28, "Text2Brush"));
        itemsGrid.Children.Add(StatTile("SERVED", StatServed, spaced: false));

        // Orders today
        PanelContent.Children.Add(SectionLabel("ORDERS TODAY"));

        var ordersGrid = new UniformGrid { Rows = 1, Columns = 3, Margin = new Thickness(0, 0, 0, 24) };
        PanelContent.Children.Add(ordersGrid);

        StatInProgress = Named(scope, "StatInProgress", StatValue("—", 28, "WarningBrush"));
        BtnInProgress = Named(scope, "BtnInProgress", StatButton("IN PROGRESS", StatInProgress, "in_progress", spaced: true));
        ordersGrid.Children.Add(BtnInProgress);
        StatComplete = Named(scope, "StatComplete", StatValue("—", 28, "SuccessBrush"));
        BtnComplete = Named(scope, "BtnComplete", StatButton("COMPLETE", StatComplete, "complete", spaced: true));
        ordersGrid.Children.Add(BtnComplete);
        StatPaid = Named(scope, "StatPaid", StatValue("—", 28, "AccentBrush"));
        BtnPaid = Named(scope, "BtnPaid", StatButton("PAID", StatPaid, "paid", spaced: false));
        ordersGrid.Children.Add(BtnPaid);

        // Revenue today
        PanelContent.Children.Add(SectionLabel("REVENUE TODAY"));

        var revenueGrid = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 0, 0, 24) };
        PanelContent.Children.Add(revenueGrid);

        StatRevPending = Named(scope, "StatRevPending", StatValue("$0.00", 26, "WarningBrush"));
        revenueGrid.Children.Add(StatTile("PENDING", StatRevPending, spaced: true));
        StatRevPaid = Named(scope, "StatRevPaid", StatValue("$0.00", 26, "SuccessBrush"));
        revenueGrid.Children.Add(StatTile("PAID", StatRevPaid, spaced: false));

        // History
        var historyHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        PanelContent.Children.Add(historyHeader);

        CboHistory = Named(scope, "CboHistory", new ComboBox
        {
            MinWidth = 150,
            MinHeight = 30,
        });
        DockPanel.SetDock(CboHistory, Dock.Right);
        CboHistory.SelectionChanged += OnHistoryPeriodChanged;
        historyHeader.Children.Add(CboHistory);

        var historyLabel = SectionLabel("HISTORY");
        historyLabel.VerticalAlignment = VerticalAlignment.Center;
        historyHeader.Children.Add(historyLabel);

        var historyGrid = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 0, 0, 24) };
        PanelContent.Children.Add(historyGrid);

        HistOrders = Named(scope, "HistOrders", StatValue("—", 26, null));
        historyGrid.Children.Add(StatTile("ORDERS", HistOrders, spaced: true));
        HistCancelled = Named(scope, "HistCancelled", StatValue("—", 26, "DangerBrush"));
        historyGrid.Children.Add(StatTile("CANCELLED", HistCancelled, spaced: true));
        HistRevenue = Named(scope, "HistRevenue", StatValue("—", 26, "SuccessBrush"));
        historyGrid.Children.Add(StatTile("REVENUE", HistRevenue, spaced: true));
        HistDishes = Named(scope, "HistDishes", StatValue("—", 26, "AccentBrush"));
        historyGrid.Children.Add(StatTile("DISHES", HistDishes, spaced: false));

        // ---- Order list --------------------------------------------------

        OrderListPanel = Named(scope, "OrderListPanel", SurfaceCard(new Thickness(20), new Thickness(0, 0, 0, 24)));
        OrderListPanel.IsVisible = false;
        PanelContent.Children.Add(OrderListPanel);

        var orderListStack = new StackPanel();
        OrderListPanel.Child = orderListStack;

        var orderListHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        orderListStack.Children.Add(orderListHeader);

        OrderListCount = Named(scope, "OrderListCount", new TextBlock
        {
            FontSize = 12,
            Foreground = Brush("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(OrderListCount, Dock.Right);
        orderListHeader.Children.Add(OrderListCount);

        OrderListTitle = Named(scope, "OrderListTitle", new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        });
        orderListHeader.Children.Add(OrderListTitle);

        GridOrders = Named(scope, "GridOrders", new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
        });
        GridOrders.SelectionChanged += OnOrderSelected;
        GridOrders.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Order ID",
            Width = new DataGridLength(110),
            CellTemplate = new FuncDataTemplate<object>((_, _) => BuildShortIdCell()),
        });
        GridOrders.Columns.Add(new DataGridTextColumn
        {
            Header = "Table",
            Binding = new Binding("table_name"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        GridOrders.Columns.Add(new DataGridTextColumn
        {
            Header = "Items",
            Binding = new Binding("ItemCount"),
            Width = new DataGridLength(80),
        });
        GridOrders.Columns.Add(new DataGridTextColumn
        {
            Header = "Total",
            Binding = new Binding("TotalDisplay"),
            Width = new DataGridLength(90),
        });
        GridOrders.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            Width = new DataGridLength(120),
            CellTemplate = new FuncDataTemplate<object>((_, _) => BuildStatusBadge()),
        });
        GridOrders.Columns.Add(new DataGridTextColumn
        {
            Header = "Payment",
            Binding = new Binding("PaymentLabel"),
            Width = new DataGridLength(105),
        });
        GridOrders.Columns.Add(new DataGridTextColumn
        {
            Header = "Time",
            Binding = new Binding("TimeDisplay"),
            Width = new DataGridLength(70),
        });
        orderListStack.Children.Add(GridOrders);

        PanelEmpty = Named(scope, "PanelEmpty", new StackPanel
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 36, 0, 36),
        });
        PanelEmpty.Children.Add(new TextBlock
        {
            Text = "◎",
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brush("MutedBrush"),
            Margin = new Thickness(0, 0, 0, 12),
        });
        PanelEmpty.Children.Add(new TextBlock
        {
            Text = "No orders",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brush("MutedBrush"),
        });
        orderListStack.Children.Add(PanelEmpty);

        // ---- Customer menu link ------------------------------------------

        var menuCard = SurfaceCard(new Thickness(20), default);
        PanelContent.Children.Add(menuCard);

        var menuStack = new StackPanel();
        menuCard.Child = menuStack;
        menuStack.Children.Add(SectionLabel("CUSTOMER MENU LINK"));

        TxtMenuError = Named(scope, "TxtMenuError", new TextBlock
        {
            IsVisible = false,
            FontSize = 13,
            Foreground = Brush("DangerBrush"),
        });
        menuStack.Children.Add(TxtMenuError);

        TxtMenuLoading = Named(scope, "TxtMenuLoading", new TextBlock
        {
            Text = "Loading…",
            FontSize = 13,
            Foreground = Brush("MutedBrush"),
        });
        menuStack.Children.Add(TxtMenuLoading);

        PanelMenuLink = Named(scope, "PanelMenuLink", new StackPanel { IsVisible = false });
        menuStack.Children.Add(PanelMenuLink);

        var linkRow = new DockPanel();
        PanelMenuLink.Children.Add(linkRow);

        var btnOpen = new Button
        {
            Content = "Open ↗",
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(btnOpen, Dock.Right);
        btnOpen.Classes.Add("ghost");
        btnOpen.Classes.Add("small");
        btnOpen.Click += OnOpenMenu;
        linkRow.Children.Add(btnOpen);

        BtnCopy = Named(scope, "BtnCopy", new Button
        {
            Content = "Copy",
            Margin = new Thickness(12, 0, 0, 0),
        });
        DockPanel.SetDock(BtnCopy, Dock.Right);
        BtnCopy.Classes.Add("ghost");
        BtnCopy.Classes.Add("small");
        BtnCopy.Click += OnCopyUrl;
        linkRow.Children.Add(BtnCopy);

        var urlBox = new Border
        {
            Background = Brush("Surface2Brush"),
            BorderBrush = Brush("PanelBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
        };
        linkRow.Children.Add(urlBox);

        TxtMenuUrl = Named(scope, "TxtMenuUrl", new TextBlock
        {
            Foreground = Brush("TextBrush"),
            FontFamily = MonoFont(),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        urlBox.Child = TxtMenuUrl;

        PanelMenuLink.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
            Foreground = Brush("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Text = "Share this link with customers, or add &t=TABLE_ID for per-table QR codes.",
        });

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    // ---- Styles ------------------------------------------------------------

    private void AddPageStyles()
    {
        // The grid, its rows and its column headers are made transparent so that the surrounding
        // SurfaceCard background shows through the order list.
        Styles.Add(new Style(x => x.OfType<DataGrid>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            },
        });
        Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("MutedBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
            },
        });
        // The "link" class removes the padding, margin, minimum height and background from a
        // button. This lets ServiceLinkButton sit inline inside a notice sentence as underlined
        // accent text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("AccentBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
            },
        });
        // The hover rule targets the ContentPresenter inside the button template, because that is
        // where the button theme paints its pointer-over background. A setter on the Button itself
        // would not reach it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
            },
        });

        // Status badges: "st" border + "sttext" label, tinted per order state.
        AddStatusStyle(null, new ImmutableSolidColorBrush(0x26F59E0Bu), Resource("WarningBrush"));
        // Each state style is added after the base rule created with a null state. Where a badge
        // matches both rules, the later state style wins, so a Border with classes "st" and
        // "ready" gets the ready tint. A badge with only "st" keeps the base warning colours.
        AddStatusStyle("preparing", new ImmutableSolidColorBrush(0x263B82F6u), Resource("InfoBrush"));
        AddStatusStyle("ready", new ImmutableSolidColorBrush(0x2622C55Eu), Resource("SuccessBrush"));
        AddStatusStyle("completed", new ImmutableSolidColorBrush(0x26646464u), Resource("MutedBrush"));
        AddStatusStyle("cancelled", new ImmutableSolidColorBrush(0x1FEF4444u), Resource("DangerBrush"));
        // This state uses literal brushes for both the background and the text instead of a theme
        // resource, so its colours do not come from the theme.
        AddStatusStyle("timeout", new ImmutableSolidColorBrush(0x1FFB923Cu), new ImmutableSolidColorBrush(0xFFFB923Cu));
    }

    /// <summary>
    /// Adds a matched pair of styles: one sets the background of an "st" Border and one sets the
    /// foreground of an "sttext" TextBlock. With a null state the selectors require no extra class,
    /// which makes them the base rule for every badge.
    /// </summary>
    private void AddStatusStyle(string? state, IBrush background, object? foreground)
    {
        Styles.Add(new Style(x => state is null
            ? x.OfType<Border>().Class("st")
            : x.OfType<Border>().Class("st").Class(state))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, background),
            },
        });
        Styles.Add(new Style(x => state is null
            ? x.OfType<TextBlock>().Class("sttext")
            : x.OfType<TextBlock>().Class("sttext").Class(state))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, foreground),
            },
        });
    }

    // ---- Layout helpers ----------------------------------------------------

    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        // Setting Name and registering in the scope both use the same string, so the field, the
        // element name and the scope entry stay in step. Each name must be unique within the
        // scope.
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Resolves the key against the running Application for its current theme variant. The result
    /// is null when there is no Application or the key is not found.
    /// </summary>
    private static object? Resource(string key)
        => Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value
            : null;

    /// <summary>
    /// A resource that exists but is not a brush also yields null here.
    /// </summary>
    private static IBrush? Brush(string key) => Resource(key) as IBrush;

    /// <summary>
    /// Falls back to the default font family when no "MonoFont" resource is a FontFamily.
    /// </summary>
    private static FontFamily MonoFont() => Resource("MonoFont") as FontFamily ?? FontFamily.Default;

    private static Border SurfaceCard(Thickness padding, Thickness margin) => new()
    {
        Background = Brush("SurfaceBrush"),
        BorderBrush = Brush("PanelBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = padding,
        Margin = margin,
    };

    private static TextBlock SectionLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("section-label");
        return label;
    }

    private static TextBlock FieldLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("field-label");
        return label;
    }

    private static TextBlock StatValue(string text, double fontSize, string? brushKey)
    {
        var value = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // With a null key the Foreground is left unset, so the value inherits its colour; the
        // history "ORDERS" tile relies on this.
        if (brushKey is not null)
            value.Foreground = Brush(brushKey);
        return value;
    }

    private static Border StatTile(string label, TextBlock value, bool spaced)
    {
        // Spaced tiles get an 8-unit right margin to act as the gap inside a UniformGrid row. For
        // example, in the five-tile items row the first four are spaced and the last is not, so
        // the row ends flush.
        var tile = SurfaceCard(new Thickness(18, 16), spaced ? new Thickness(0, 0, 8, 0) : default);
        tile.Child = new StackPanel { Children = { FieldLabel(label), value } };
        return tile;
    }

    private Button StatButton(string label, TextBlock value, string tag, bool spaced)
    {
        // The Tag holds the status key ("in_progress", "complete" or "paid"). It is the only thing
        // that tells the three buttons apart, because all of them share OnOrderStatClick.
        var button = new Button
        {
            Tag = tag,
            Content = new StackPanel { Children = { FieldLabel(label), value } },
        };
        if (spaced)
            button.Margin = new Thickness(0, 0, 8, 0);
        button.Classes.Add("statbtn");
        button.Click += OnOrderStatClick;
        return button;
    }

    private static TextBlock NoticeText() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        FontSize = 15,
        MaxWidth = 560,
    };

    private static Border NoticeCard(string icon, TextBlock text)
    {
        var card = SurfaceCard(new Thickness(32), new Thickness(0, 0, 0, 24));
        // Notice cards start hidden, like PanelServiceStop and OrderListPanel.
        card.IsVisible = false;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        });
        stack.Children.Add(text);
        card.Child = stack;
        return card;
    }

    private Button ServiceLinkButton(string text)
    {
        // Both notice links use this builder, so both go through OnGoToServices and differ only in
        // the text they show.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                TextDecorations = TextDecorations.Underline,
                FontSize = 15,
                Foreground = Brush("AccentBrush"),
            },
        };
        button.Classes.Add("link");
        button.Click += OnGoToServices;
        return button;
    }
}
