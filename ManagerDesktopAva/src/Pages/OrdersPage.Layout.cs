/*
 * Builds the orders page's control tree in code: a header with a complete-all action, a
 * date-navigation bar, a sort box with a top pager, the order list with an empty-state text, and a
 * footer with a bottom pager and count. Each control that other members use is registered by name
 * in one NameScope through Named and kept in a field, so lookups by name and the fields refer to
 * the same instances. Page-level styles are added before the tree, and brushes are resolved from
 * this control's resources first, then from the application. The top and bottom pagers share the
 * same handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ManagerDesktop.Ava.Pages
{
    public partial class OrdersPage : UserControl
    {
        /// <summary>
        /// These fields are set only inside InitializeComponent, so they are null until it has run.
        /// </summary>
        internal TextBlock TxtCompleteAll;
        internal Button BtnCompleteAll;
        internal CalendarDatePicker PickDay;
        internal Button BtnGo;
        internal Button BtnLatest;
        internal TextBlock TxtGoNote;
        internal Button BtnHistoryLocation;
        internal ComboBox CboSort;
        internal StackPanel PagerTop;
        internal Button BtnFirstTop;
        internal Button BtnPrevTop;
        internal TextBox BoxPageTop;
        internal TextBlock TxtPagesTop;
        internal Button BtnNextTop;
        internal Button BtnLastTop;
        internal ItemsControl OrderList;
        internal TextBlock TxtEmpty;
        internal StackPanel PagerBottom;
        internal Button BtnFirstBottom;
        internal Button BtnPrevBottom;
        internal TextBox BoxPageBottom;
        internal TextBlock TxtPagesBottom;
        internal Button BtnNextBottom;
        internal Button BtnLastBottom;
        internal TextBlock TxtCount;

        /// <summary>
        /// Every Named call must happen before scope.Complete(), because a completed Avalonia
        /// NameScope rejects further registrations; the scope is attached to this control only once
        /// all names are in it.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();
            BeginInit();

            AddStyles();

            var root = new StackPanel();
            Content = root;

            // Header: title on the left, "complete all" on the right
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
            root.Children.Add(header);

            var headerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(headerActions, Dock.Right);
            header.Children.Add(headerActions);

            TxtCompleteAll = Named(scope, new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            }, "TxtCompleteAll");
            SetForeground(TxtCompleteAll, "MutedBrush");
            headerActions.Children.Add(TxtCompleteAll);

            BtnCompleteAll = Named(scope, new Button
            {
                Content = "Complete all orders",
                MinHeight = 34
            }, "BtnCompleteAll");
            BtnCompleteAll.Classes.Add("ghost");
            BtnCompleteAll.Classes.Add("small");
            BtnCompleteAll.Click += (_, _) => ConfirmComplete();
            headerActions.Children.Add(BtnCompleteAll);

            var titles = new StackPanel();
            header.Children.Add(titles);
            titles.Children.Add(new TextBlock
            {
                Text = "Orders",
                FontSize = 22,
                FontWeight = FontWeight.Bold
            });
            var subtitle = new TextBlock
            {
                Text = "Updates live — new orders appear on their own",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            };
            SetForeground(subtitle, "MutedBrush");
            titles.Children.Add(subtitle);

            // Day navigation
            var navBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            root.Children.Add(navBar);

            var dayRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 14, 6)
            };
            navBar.Children.Add(dayRow);

            dayRow.Children.Add(Label("Go to date:", "MutedBrush"));

            PickDay = Named(scope, new CalendarDatePicker
            {
                Width = 140,
                MinHeight = 34,
                SelectedDateFormat = CalendarDatePickerFormat.Custom,
                CustomDateFormatString = "yyyy-MM-dd",
                Watermark = "yyyy-mm-dd"
            }, "PickDay");
            PickDay.SelectedDateChanged += OnDayChanged;
            PickDay.CalendarOpened += OnCalendarOpened;
            dayRow.Children.Add(PickDay);

            BtnGo = Named(scope, new Button
            {
                Content = "Go",
                MinHeight = 34,
                IsEnabled = false
            }, "BtnGo");
            BtnGo.Classes.Add("accent");
            BtnGo.Classes.Add("small");
            BtnGo.Click += OnGo;
            dayRow.Children.Add(BtnGo);

            BtnLatest = Named(scope, new Button
            {
                Content = "Latest",
                MinHeight = 34
            }, "BtnLatest");
            BtnLatest.Classes.Add("ghost");
            BtnLatest.Classes.Add("small");
            BtnLatest.Click += OnLatest;
            dayRow.Children.Add(BtnLatest);

            TxtGoNote = Named(scope, new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0)
            }, "TxtGoNote");
            SetForeground(TxtGoNote, "WarningBrush");
            dayRow.Children.Add(TxtGoNote);

            var historyRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 6)
            };
            navBar.Children.Add(historyRow);

            BtnHistoryLocation = Named(scope, new Button
            {
                Content = "History Location",
                MinHeight = 34
            }, "BtnHistoryLocation");
            BtnHistoryLocation.Classes.Add("ghost");
            BtnHistoryLocation.Classes.Add("small");
            BtnHistoryLocation.Click += OnHistoryLocation;
            historyRow.Children.Add(BtnHistoryLocation);

            // Sorting and top pager
            var listBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            root.Children.Add(listBar);

            var sortRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 24, 4)
            };
            listBar.Children.Add(sortRow);

            sortRow.Children.Add(Label("Sort:", "MutedBrush"));

            CboSort = Named(scope, new ComboBox
            {
                MinWidth = 190,
                MinHeight = 34
            }, "CboSort");
            CboSort.SelectionChanged += OnSortChanged;
            sortRow.Children.Add(CboSort);

            PagerTop = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 4),
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            }, "PagerTop");
            listBar.Children.Add(PagerTop);

            BtnFirstTop = PagerButton(scope, "BtnFirstTop", "«", "First page", OnFirstPage);
            PagerTop.Children.Add(BtnFirstTop);
            BtnPrevTop = PagerButton(scope, "BtnPrevTop", "‹", "Previous page", OnPrevPage);
            PagerTop.Children.Add(BtnPrevTop);
            PagerTop.Children.Add(PageLabel());
            BoxPageTop = PageBox(scope, "BoxPageTop");
            PagerTop.Children.Add(BoxPageTop);
            TxtPagesTop = PagesText(scope, "TxtPagesTop");
            PagerTop.Children.Add(TxtPagesTop);
            BtnNextTop = PagerButton(scope, "BtnNextTop", "›", "Next page", OnNextPage);
            PagerTop.Children.Add(BtnNextTop);
            BtnLastTop = PagerButton(scope, "BtnLastTop", "»", "Last page", OnLastPage);
            PagerTop.Children.Add(BtnLastTop);

            // Order list
            OrderList = Named(scope, new ItemsControl(), "OrderList");
            OrderList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOrderRow());
            root.Children.Add(OrderList);

            TxtEmpty = Named(scope, new TextBlock
            {
                Text = "No orders found",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 40),
                IsVisible = false
            }, "TxtEmpty");
            SetForeground(TxtEmpty, "MutedBrush");
            root.Children.Add(TxtEmpty);

            // Bottom pager and count
            var footer = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 20),
                Spacing = 6
            };
            root.Children.Add(footer);

            PagerBottom = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsVisible = false
            }, "PagerBottom");
            footer.Children.Add(PagerBottom);

            BtnFirstBottom = PagerButton(scope, "BtnFirstBottom", "«", "First page", OnFirstPage);
            PagerBottom.Children.Add(BtnFirstBottom);
            BtnPrevBottom = PagerButton(scope, "BtnPrevBottom", "‹", "Previous page", OnPrevPage);
            PagerBottom.Children.Add(BtnPrevBottom);
            PagerBottom.Children.Add(PageLabel());
            BoxPageBottom = PageBox(scope, "BoxPageBottom");
            PagerBottom.Children.Add(BoxPageBottom);
            TxtPagesBottom = PagesText(scope, "TxtPagesBottom");
            PagerBottom.Children.Add(TxtPagesBottom);
            BtnNextBottom = PagerButton(scope, "BtnNextBottom", "›", "Next page", OnNextPage);
            PagerBottom.Children.Add(BtnNextBottom);
            BtnLastBottom = PagerButton(scope, "BtnLastBottom", "»", "Last page", OnLastPage);
            PagerBottom.Children.Add(BtnLastBottom);

            TxtCount = Named(scope, new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12,
                IsVisible = false
            }, "TxtCount");
            SetForeground(TxtCount, "MutedBrush");
            footer.Children.Add(TxtCount);

            EndInit();
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Avalonia applies the last matching style for a property, so each two-class variant such
        /// as "print partial" is added after its one-class base "print" in order to override it.
        /// Brushes are resolved once, here, so the setters hold fixed values rather than dynamic
        /// resource references. The final style outlines an order row in accent colour when its
        /// item container carries the "gotarget" class.
        /// </summary>
        private void AddStyles()
        {
            AddStyle(Classed(typeof(Border), "pay"),
                new Setter(Border.BackgroundProperty, LookupResource("DangerDimBrush")));
            AddStyle(Classed(typeof(Border), "pay", "paid"),
                new Setter(Border.BackgroundProperty, LookupResource("SuccessDimBrush")));
            AddStyle(Classed(typeof(TextBlock), "paytext"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("DangerBrush")));
            AddStyle(Classed(typeof(TextBlock), "paytext", "paid"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("SuccessBrush")));

            AddStyle(Classed(typeof(Border), "print"),
                new Setter(Border.BackgroundProperty, LookupResource("WarningDimBrush")));
            AddStyle(Classed(typeof(TextBlock), "printtext"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("WarningBrush")));
            AddStyle(Classed(typeof(Border), "print", "skipped"),
                new Setter(Border.BackgroundProperty, LookupResource("Surface3Brush")));
            AddStyle(Classed(typeof(TextBlock), "printtext", "skipped"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("MutedBrush")));
            AddStyle(Classed(typeof(Border), "print", "partial"),
                new Setter(Border.BackgroundProperty, LookupResource("DangerDimBrush")));
            AddStyle(Classed(typeof(TextBlock), "printtext", "partial"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("DangerBrush")));
            AddStyle(Classed(typeof(Border), "print", "printing"),
                new Setter(Border.BackgroundProperty, LookupResource("InfoDimBrush")));
            AddStyle(Classed(typeof(Border), "print", "printed"),
                new Setter(Border.BackgroundProperty, LookupResource("SuccessDimBrush")));
            AddStyle(Classed(typeof(TextBlock), "printtext", "printing"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("InfoBrush")));
            AddStyle(Classed(typeof(TextBlock), "printtext", "printed"),
                new Setter(TextBlock.ForegroundProperty, LookupResource("SuccessBrush")));

            AddStyle(Classed(typeof(Border), "orderrow"),
                new Setter(Border.BorderBrushProperty, LookupResource("PanelBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)));

            // Highlight of the row the day navigation jumped to
            AddStyle(
                Selectors.Class(
                    Selectors.OfType(Selectors.Child(Classed(typeof(ContentPresenter), "gotarget")), typeof(Border)),
                    "orderrow"),
                new Setter(Border.BorderBrushProperty, LookupResource("AccentBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)));
        }

        /// <summary>
        /// Styles go into this control's own Styles collection, so they reach only this page and
        /// the rows built inside it.
        /// </summary>
        private void AddStyle(Selector selector, params Setter[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
                style.Setters.Add(setter);
            Styles.Add(style);
        }

        /// <summary>
        /// Each class narrows the type selector: Classed(typeof(Border), "print", "partial")
        /// matches only a Border that has both classes, while with no classes it matches every
        /// Border.
        /// </summary>
        private static Selector Classed(Type type, params string[] classes)
        {
            var selector = Selectors.OfType(null, type);
            foreach (var name in classes)
                selector = Selectors.Class(selector, name);
            return selector;
        }

        /// <summary>
        /// The application lookup covers keys this control cannot reach from its own resources; the
        /// result is null if no key matches anywhere.
        /// </summary>
        private object? LookupResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            return Application.Current?.FindResource(key);
        }

        private void SetForeground(TextBlock block, string brushKey)
        {
            // A missing key or a value that is not an IBrush leaves Foreground null.
            block.Foreground = LookupResource(brushKey) as IBrush;
        }

        /// <summary>
        /// Sets Name and registers the control under the same string, so each name can be used only
        /// once in a scope.
        /// </summary>
        private static T Named<T>(INameScope scope, T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        private TextBlock Label(string text, string brushKey)
        {
            var block = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            SetForeground(block, brushKey);
            return block;
        }

        private TextBlock PageLabel()
        {
            return Label("Page", "Text2Brush");
        }

        /// <summary>
        /// The top and bottom pagers pass the same handler, so either button in a pair raises the
        /// same page move.
        /// </summary>
        private Button PagerButton(INameScope scope, string name, string glyph, string tip,
            EventHandler<RoutedEventArgs> handler)
        {
            var button = Named(scope, new Button { Content = glyph }, name);
            button.Classes.Add("ghost");
            button.Classes.Add("small");
            button.Click += handler;
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// Both page boxes share the KeyDown and LostFocus handlers, so typing a page number in
        /// either pager is handled the same way.
        /// </summary>
        private TextBox PageBox(INameScope scope, string name)
        {
            var box = Named(scope, new TextBox
            {
                Width = 56,
                MinHeight = 28,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, name);
            ToolTip.SetTip(box, "Go to page");
            box.KeyDown += OnPageBoxKeyDown;
            box.LostFocus += OnPageBoxLostFocus;
            return box;
        }

        /// <summary>
        /// Holds the page-count text beside each page box, and is named so that it can be updated
        /// later.
        /// </summary>
        private TextBlock PagesText(INameScope scope, string name)
        {
            var block = Named(scope, new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            }, name);
            SetForeground(block, "Text2Brush");
            return block;
        }
    }
}
