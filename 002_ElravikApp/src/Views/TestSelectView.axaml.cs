/*
 * Builds in code the screen where a test is picked: a header with a back button, class and
 * category filters and a search box, a card holding the tests grid, a footer with the start
 * button, and three overlays. The constructor first lets Populate create every resource, style and
 * control with name-based bindings, then takes the view model from App.Services and sets it as
 * DataContext so those bindings resolve, and OnLoaded asks it to load its data. The view keeps no
 * state beyond the view model reference and reaches filters, search, popups and progress only
 * through bindings. GridParts supplies the brushes and the per-row cell factories of the tests
 * grid, whose look the styles change on hover and selection. The questions popup, the notification
 * and the preparing overlay share the outer grid's single cell and are stacked by ZIndex.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Avalonia.Interactivity;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class TestSelectView : UserControl
{
    /// <summary>
    /// Resolved once in the constructor and kept, so OnLoaded calls LoadAsync on the same instance
    /// that serves as DataContext; every binding in the tree reads its properties and commands from
    /// it by name.
    /// </summary>
    private readonly TestSelectViewModel _viewModel;

    /// <summary>
    /// Construction has two steps whose order matters: the whole control tree with its bindings is
    /// created while DataContext is still unset, and only then is the view model assigned, at which
    /// point those bindings start resolving against it.
    /// </summary>
    public TestSelectView()
    {
        // Populate is static and receives the instance, so all tree building happens before any
        // field of this view is assigned.
        Populate(this);
        // GetRequiredService throws when no TestSelectViewModel is registered in App.Services, so
        // the view cannot be built without that registration; whether each view gets its own view
        // model depends on how it was registered.
        _viewModel = App.Services.GetRequiredService<TestSelectViewModel>();
        // DataContext inherits down the tree, so bindings such as "Testler", "BackCommand" or
        // "Hazirlaniyor" resolve from here; the template cells of the tests grid get their row
        // item as DataContext instead.
        DataContext = _viewModel;
    }

    /// <summary>
    /// Runs each time the control is attached and loaded, so detaching and reattaching the view
    /// calls LoadAsync again on the same view model. The override has to return void, so the await
    /// does not hold up the loaded event: the tree is already shown while the data is still
    /// loading.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        // The base call comes first so the Loaded event is raised before loading starts.
        base.OnLoaded(e);
        await _viewModel.LoadAsync();
    }

    /// <summary>
    /// Creates styles, resources and controls in one pass and installs them on the view. Parts are
    /// built top to bottom as locals, then placed into one outer grid as the view's content, and
    /// the name scope is attached last.
    /// </summary>
    private static void Populate(TestSelectView view)
    {
        // Collects the names of the two data grids; it is attached to the view only at the end,
        // after both registrations.
        var nameScope = new NameScope();

        // The font is applied only when an application exists, the "Nunito" key is found among its
        // resources and the value is a FontFamily; in any other case the view keeps its inherited
        // font and no error is raised.
        if (Application.Current is { } app && app.TryFindResource("Nunito", out var nunito) && nunito is FontFamily fontFamily)
            view.FontFamily = fontFamily;
        // Alpha 0x00 makes the brush fully transparent, yet unlike a null background it lets the
        // view's empty areas take part in hit testing.
        view.Background = Solid(0x00FFFFFF);

        // These resources live on the view, so lookups made from the view's descendants find them
        // before any application-level entries with the same keys.
        view.Resources["DataGridCellFocusVisualPrimaryBrush"] = GridParts.FocusVisualPrimaryBrush();
        view.Resources["DataGridCellFocusVisualSecondaryBrush"] = GridParts.FocusVisualSecondaryBrush();
        view.Resources["DataGridCurrencyVisualPrimaryBrush"] = GridParts.CurrencyVisualPrimaryBrush();
        // The two row brushes must be added before the selected-row styles below, because those
        // styles read them back through the resource indexer while being built. The setters then
        // hold the brush objects themselves, so replacing these resources later would not recolor
        // the rows.
        view.Resources["SeciliSatirFirca"] = GridParts.SelectedRowBrush();
        view.Resources["SeciliSatirHoverFirca"] = GridParts.SelectedRowHoverBrush();

        // Column headers get a fixed height of 46 and bold 13pt text; the 12 horizontal padding
        // matches that of the cells so header text lines up with the cell text below it.
        view.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFF8FAFC)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF64748B)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(Layoutable.HeightProperty, 46d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
            }
        });
        // Recolors the template rectangle named BackgroundRectangle in selected rows; the selector
        // matches only when the row's template has a Rectangle with exactly that name. Opacity is
        // set to 1 so the fill shows at full strength whatever opacity the template gives that
        // rectangle.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, view.Resources["SeciliSatirFirca"]),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });
        // Hover tint for rows; when a row is both selected and hovered, the combined style below
        // applies on top of this one and the selected one.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Solid(0xFFF8FAFC)),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });
        // Requires both :selected and :pointerover and is added after the two single-state styles;
        // later styles in the same collection win over earlier ones that set the same property, so
        // a hovered selected row shows the darker hover brush rather than either single-state
        // fill.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, view.Resources["SeciliSatirHoverFirca"]),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });
        // This and the next four styles hide the current-cell and focus marks by name; each
        // selector needs the exact type and name, which is why FocusVisual appears once as a
        // Rectangle and once as a Grid. A template part with any other name or type stays visible.
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>().Template().OfType<Rectangle>().Name("CurrencyVisual"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>().Template().OfType<Rectangle>().Name("FocusVisual"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>().Template().OfType<Grid>().Name("FocusVisual"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>().Template().OfType<Rectangle>().Name("FocusVisualPrimary"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>().Template().OfType<Rectangle>().Name("FocusVisualSecondary"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // Base look of the cells: 12 padding on each side, vertically centered content and 14pt
        // slate text. The cell templates give their own text blocks classes, so the colors
        // actually shown come from the class styles that follow.
        view.Styles.Add(new Style(x => x.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF475569)),
            }
        });
        // Default colors for the classes the cell templates set: test-adi on the name, kategori on
        // the categories, hucre-metin on grade and level, soru-rozet and soru-rozet-metin on the
        // question-count badge.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("test-adi"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF1E293B)) }
        });
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kategori"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF64748B)) }
        });
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hucre-metin"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF475569)) }
        });
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("soru-rozet"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Solid(0xFFEEF2FF)) }
        });
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("soru-rozet-metin"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF4F46E5)) }
        });
        // The selected-row overrides follow, one per cell class, after the base class styles so
        // they win where both match. Example: in a selected row a hucre-metin text turns from
        // 0xFF475569 to 0xFF4338CA and bold, and the badge turns solid 0xFF4F46E5 with white text.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<TextBlock>().Class("test-adi"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF312E81)) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<TextBlock>().Class("kategori"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFF4F46E5)) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<TextBlock>().Class("hucre-metin"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(0xFF4338CA)),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<Border>().Class("soru-rozet"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Solid(0xFF4F46E5)) }
        });
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<TextBlock>().Class("soru-rozet-metin"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Solid(0xFFFFFFFF)) }
        });
        // Base style of the per-row button. A corner radius of 999 exceeds half of any height this
        // button reaches, so its ends come out fully rounded.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("gor-sorular"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFEEF2FF)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF4F46E5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFFC7D2FE)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Hover targets the ContentPresenter inside the button template rather than the Button
        // itself, since the presenter draws the background and text that show on hover; a
        // Background set on the Button would not reach what is drawn there.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("gor-sorular").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid(0xFF4F46E5)),
                new Setter(TextElement.ForegroundProperty, Solid(0xFFFFFFFF)),
            }
        });
        // In a selected row the button itself gets white text and a border in the same 0xFF4F46E5
        // as the selected badge.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<Button>().Class("gor-sorular"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF4F46E5)),
            }
        });
        // With the presenter also filled 0xFF4F46E5, the button in a selected row looks solid even
        // when the pointer is elsewhere.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<Button>().Class("gor-sorular").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid(0xFF4F46E5)),
                new Setter(TextElement.ForegroundProperty, Solid(0xFFFFFFFF)),
            }
        });
        // The most specific case is added last: hovering the button in a selected row darkens the
        // presenter to 0xFF4338CA. It must stay after the styles at 179 and 195, which also match
        // that case and set the same properties.
        view.Styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":selected").Descendant().OfType<Button>().Class("gor-sorular").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid(0xFF4338CA)),
                new Setter(TextElement.ForegroundProperty, Solid(0xFFFFFFFF)),
            }
        });

        // Header card in row 0 of the page grid. Its inner grid has Auto,*,Auto columns: the left
        // group and the right buttons take their natural widths and the search box gets what
        // remains. Alpha 0xCC on white gives a fill about 80% opaque.
        var header = new Border
        {
            [Grid.RowProperty] = 0,
            Background = Solid(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 16),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // Left group: back button, icon, title and the two filter combo boxes, all
                        // in one horizontal row.
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 16,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                // Same BackCommand as the "Geri" text button at the right of the
                                // header, so both trigger the one command.
                                Classes = { "back-btn" },
                                [!Button.CommandProperty] = new Binding("BackCommand"),
                                [ToolTip.TipProperty] = "Geri",
                                Content = new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 24, Height = 24 }
                            },
                            new Border
                            {
                                Background = Solid(0xFFDCFCE7),
                                CornerRadius = new CornerRadius(12),
                                Padding = new Thickness(8),
                                Child = new MaterialIcon
                                {
                                    Kind = MaterialIconKind.HelpCircleOutline,
                                    Width = 28,
                                    Height = 28,
                                    Foreground = Solid(0xFF16A34A)
                                }
                            },
                            new TextBlock
                            {
                                Text = "Soru Çöz",
                                FontWeight = FontWeight.Black,
                                FontSize = 26,
                                Foreground = Solid(0xFF334155),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(20, 0, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // SelectedItem of a SelectingItemsControl binds two-way by
                                        // default, so picking an item writes SeciliSinifFiltresi
                                        // back to the view model; the placeholder shows while the
                                        // selected item is null. Items display their Name
                                        // property.
                                        Text = "Sınıf:",
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 15,
                                        Foreground = Solid(0xFF64748B),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new ComboBox
                                    {
                                        Classes = { "filtre" },
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Siniflar"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SeciliSinifFiltresi"),
                                        DisplayMemberBinding = new Binding("Name"),
                                        PlaceholderText = "Sınıf seçiniz",
                                        PlaceholderForeground = Solid(0xFF94A3B8),
                                        MinWidth = 185,
                                        MaxWidth = 215,
                                        Height = 46
                                    }
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(12, 0, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Categories display their DisplayName rather than Name,
                                        // and the placeholder shows while SeciliKategori is null.
                                        Text = "Kategori:",
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 15,
                                        Foreground = Solid(0xFF64748B),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new ComboBox
                                    {
                                        Classes = { "filtre" },
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Kategoriler"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SeciliKategori"),
                                        DisplayMemberBinding = new Binding("DisplayName"),
                                        PlaceholderText = "Tüm Kategoriler",
                                        PlaceholderForeground = Solid(0xFF94A3B8),
                                        MinWidth = 185,
                                        MaxWidth = 225,
                                        Height = 46
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Background = Solid(0xFFF8FAFC),
                        BorderBrush = Solid(0xFFE2E8F0),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(999),
                        Padding = new Thickness(14, 0, 14, 0),
                        Height = 44,
                        MaxWidth = 360,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(20, 0, 12, 0),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new MaterialIcon
                                {
                                    // Search field of the middle column: MaxWidth 360 with left
                                    // alignment keeps it from stretching across the whole star
                                    // column on wide windows. TextBox.Text binds two-way by
                                    // default, so typing updates AramaMetni; its own background
                                    // and border are cleared so only the rounded outer Border is
                                    // drawn.
                                    [Grid.ColumnProperty] = 0,
                                    Kind = MaterialIconKind.Magnify,
                                    Width = 18,
                                    Height = 18,
                                    Foreground = Solid(0xFF94A3B8),
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new TextBox
                                {
                                    [Grid.ColumnProperty] = 1,
                                    [!TextBox.TextProperty] = new Binding("AramaMetni"),
                                    Watermark = "Test adına göre ara...",
                                    Background = Solid(0x00FFFFFF),
                                    BorderThickness = new Thickness(0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(8, 0, 0, 0)
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                // Both buttons of the right group, like every command-bound button
                                // here, are enabled or disabled by the CanExecute of the command
                                // they are bound to.
                                Classes = { "action-btn", "reset" },
                                [!Button.CommandProperty] = new Binding("YenileCommand"),
                                [ToolTip.TipProperty] = "Test listesini sunucudan yenile",
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    Children =
                                    {
                                        new MaterialIcon { Kind = MaterialIconKind.Reload, Width = 18, Height = 18 },
                                        new TextBlock { Text = "Yenile", FontWeight = FontWeight.Bold, FontSize = 14 }
                                    }
                                }
                            },
                            new Button
                            {
                                Classes = { "action-btn", "cancel" },
                                [!Button.CommandProperty] = new Binding("BackCommand"),
                                Content = "Geri"
                            }
                        }
                    }
                }
            }
        };

        // The test list is read-only, single-select, and the user cannot sort it. Its selection is
        // bound to SeciliTest, which the start command uses and the view-questions command falls back to.
        var testsGrid = new DataGrid
        {
            Name = "TestsGrid",
            [!DataGrid.ItemsSourceProperty] = new Binding("Testler"),
            [!DataGrid.SelectedItemProperty] = new Binding("SeciliTest"),
            IsReadOnly = true,
            CanUserSortColumns = false,
            CanUserResizeColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Solid(0xFFEFF1F8),
            SelectionMode = DataGridSelectionMode.Single,
            RowHeight = 54,
            Background = Solid(0xFFFFFFFF),
            Columns =
            {
                new DataGridTemplateColumn
                {
                    // Every cell is built per row by a factory from GridParts. The
                    // FuncDataTemplate type argument only admits TestListItem items, so items of
                    // any other type get no cell content from these templates.
                    Header = "Test Adı",
                    Width = new DataGridLength(1.1, DataGridLengthUnitType.Star),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.TestNameCell())
                },
                new DataGridTemplateColumn
                {
                    Header = "Kategori",
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.CategoryCell())
                },
                new DataGridTemplateColumn
                {
                    Header = "Seviye",
                    Width = new DataGridLength(115),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.GradeLevelCell())
                },
                new DataGridTemplateColumn
                {
                    Header = "Zorluk",
                    Width = new DataGridLength(115),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.LevelCell())
                },
                new DataGridTemplateColumn
                {
                    Header = "Soru",
                    Width = new DataGridLength(95),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.QuestionCountCell())
                },
                new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(180),
                    CellTemplate = new FuncDataTemplate<TestListItem>((_, _) => GridParts.ShowQuestionsCell())
                }
            }
        };
        // Registered under the same string as its Name so name lookups find it. With fixed columns
        // of 115, 115, 95 and 180, the two star columns share the rest in a 1.1 to 1 ratio: in a
        // 1300-wide grid, 795 remains, giving about 416 to Test Adı and 379 to Kategori.
        nameScope.Register("TestsGrid", testsGrid);

        // Tests card in row 1, the star row of the page grid, so it takes the height between
        // header and footer and hands it to the data grid. The grid sits in a Border with
        // ClipToBounds, which cuts its square corners to the 16 radius.
        var testsCard = new Border
        {
            [Grid.RowProperty] = 1,
            Background = Solid(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Grid
                    {
                        // Card title bar: title and count badge on the left, legend on the right,
                        // and an empty star column between them.
                        [Grid.RowProperty] = 0,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Margin = new Thickness(4, 0, 4, 12),
                        Children =
                        {
                            new StackPanel
                            {
                                // The badge shows TestSayisi as plain text, so the count comes
                                // entirely from the view model.
                                [Grid.ColumnProperty] = 0,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new MaterialIcon
                                    {
                                        Kind = MaterialIconKind.FormatListBulleted,
                                        Width = 20,
                                        Height = 20,
                                        Foreground = Solid(0xFF64748B)
                                    },
                                    new TextBlock
                                    {
                                        Text = "Testler",
                                        FontWeight = FontWeight.Black,
                                        FontSize = 18,
                                        Foreground = Solid(0xFF334155)
                                    },
                                    new Border
                                    {
                                        Background = Solid(0xFFEEF2FF),
                                        CornerRadius = new CornerRadius(999),
                                        Padding = new Thickness(9, 2, 9, 2),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("TestSayisi"),
                                            FontSize = 12,
                                            FontWeight = FontWeight.Bold,
                                            Foreground = Solid(0xFF4F46E5)
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new MaterialIcon
                                    {
                                        // Legend for the green CheckCircle that TestNameCell shows
                                        // in rows whose IsSolved is true; it uses the same icon
                                        // and color 0xFF16A34A so the two match.
                                        Kind = MaterialIconKind.CheckCircle,
                                        Width = 14,
                                        Height = 14,
                                        Foreground = Solid(0xFF16A34A),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        Text = "Bu sınıfın daha önce çözdüğü testler",
                                        FontSize = 12,
                                        Foreground = Solid(0xFF94A3B8),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        CornerRadius = new CornerRadius(16),
                        ClipToBounds = true,
                        BorderBrush = Solid(0xFFE2E8F0),
                        BorderThickness = new Thickness(1),
                        Child = testsGrid
                    }
                }
            }
        };

        // Footer card in row 2: Auto,*,Auto,Auto columns put the Ad block left, let Aciklama take
        // the remaining width and trim it with an ellipsis, and keep the warning and the start
        // button at the right.
        var footer = new Border
        {
            [Grid.RowProperty] = 2,
            Background = Solid(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 16, 0, 0),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // Ad and Aciklama are properties of the page view model; the popup footer
                        // and the preparing overlay bind the same names, so they show the same
                        // values.
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Border
                            {
                                Background = Solid(0xFFE0E7FF),
                                CornerRadius = new CornerRadius(10),
                                Padding = new Thickness(6),
                                Child = new MaterialIcon
                                {
                                    Kind = MaterialIconKind.ClipboardText,
                                    Width = 22,
                                    Height = 22,
                                    Foreground = Solid(0xFF4F46E5)
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Ad"),
                                FontWeight = FontWeight.Bold,
                                FontSize = 14,
                                Foreground = Solid(0xFF334155),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("Aciklama"),
                        FontSize = 13,
                        Foreground = Solid(0xFF64748B),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(20, 0, 20, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 14, 0),
                        [!Visual.IsVisibleProperty] = new Binding("TestCountVisible"),
                        Children =
                        {
                            new MaterialIcon
                            {
                                // The warning group is shown only while TestCountVisible is true;
                                // when hidden it takes no space, margin included, so its Auto
                                // column collapses and Aciklama gets that width.
                                Kind = MaterialIconKind.AlertCircle,
                                Width = 16,
                                Height = 16,
                                Foreground = Solid(0xFFB45309),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TestCountText"),
                                FontSize = 13,
                                FontWeight = FontWeight.Bold,
                                Foreground = Solid(0xFFB45309),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 3,
                        Classes = { "start-test-btn" },
                        [!Button.CommandProperty] = new Binding("BaslatCommand"),
                        MinWidth = 200,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Content = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new MaterialIcon { Kind = MaterialIconKind.PlayCircle, Width = 22, Height = 22 },
                                new TextBlock { Text = "Oyuna Başla", FontWeight = FontWeight.Black, FontSize = 16 }
                            }
                        }
                    }
                }
            }
        };

        // Question list of the popup, in its row 1. Text columns read Sira, Title, Answer,
        // SureText, Level, MedyaText and QuestionId from each item of Sorular; Soru is the only
        // star column, so it absorbs all width left after the fixed 550 of the others.
        var questionsGrid = new DataGrid
        {
            [Grid.RowProperty] = 1,
            Name = "QuestionsGrid",
            [!DataGrid.ItemsSourceProperty] = new Binding("Sorular"),
            IsReadOnly = true,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
            Background = Solid(0xFFFFFFFF),
            Columns =
            {
                new DataGridTextColumn { Header = "#", Binding = new Binding("Sira"), Width = new DataGridLength(50) },
                new DataGridTextColumn { Header = "Soru", Binding = new Binding("Title"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = "Doğru Cevap", Binding = new Binding("Answer"), Width = new DataGridLength(130) },
                new DataGridTextColumn { Header = "Süre", Binding = new Binding("SureText"), Width = new DataGridLength(80) },
                new DataGridTextColumn { Header = "Zorluk", Binding = new Binding("Level"), Width = new DataGridLength(90) },
                new DataGridTextColumn { Header = "Medya", Binding = new Binding("MedyaText"), Width = new DataGridLength(120) },
                new DataGridTextColumn { Header = "Soru Id", Binding = new Binding("QuestionId"), Width = new DataGridLength(80) }
            }
        };
        // Registered like TestsGrid so both grids can be found by name through the view's scope.
        nameScope.Register("QuestionsGrid", questionsGrid);

        // Full-view modal shown while SorularGorunur is true. It sits in the single cell of the
        // outer grid, so its backdrop, black at alpha 0x99 (60%), covers everything and takes the
        // pointer input meant for the page beneath. ZIndex 150 puts it above the preparing overlay
        // at 100 and below the notification at 200, whatever their order among the children.
        var questionsPopup = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("SorularGorunur"),
            Background = Solid(0x99000000),
            ZIndex = 150,
            Child = new Border
            {
                Background = Solid(0xFFFFFFFF),
                CornerRadius = new CornerRadius(24),
                Margin = new Thickness(90, 50, 90, 50),
                ClipToBounds = true,
                BoxShadow = BoxShadows.Parse("0 20 50 -10 #40000000"),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // Title bar of the popup: icon, then SorularBaslik and
                            // SorularAltBaslik trimmed with an ellipsis in the star column, then a
                            // close button.
                            [Grid.RowProperty] = 0,
                            Background = Solid(0xFFF8FAFC),
                            BorderBrush = Solid(0xFFE2E8F0),
                            BorderThickness = new Thickness(0, 0, 0, 1),
                            Padding = new Thickness(24, 18, 24, 18),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Children =
                                {
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 0,
                                        Background = Solid(0xFFE0E7FF),
                                        CornerRadius = new CornerRadius(12),
                                        Padding = new Thickness(8),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new MaterialIcon
                                        {
                                            Kind = MaterialIconKind.FormatListNumbered,
                                            Width = 26,
                                            Height = 26,
                                            Foreground = Solid(0xFF4F46E5)
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 2,
                                        Margin = new Thickness(14, 0, 14, 0),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("SorularBaslik"),
                                                FontWeight = FontWeight.Black,
                                                FontSize = 19,
                                                Foreground = Solid(0xFF1E293B),
                                                TextTrimming = TextTrimming.CharacterEllipsis
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("SorularAltBaslik"),
                                                FontSize = 12,
                                                Foreground = Solid(0xFF94A3B8),
                                                TextTrimming = TextTrimming.CharacterEllipsis
                                            }
                                        }
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "back-btn" },
                                        [!Button.CommandProperty] = new Binding("SorulariKapatCommand"),
                                        [ToolTip.TipProperty] = "Kapat",
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 22, Height = 22 }
                                    }
                                }
                            }
                        },
                        questionsGrid,
                        new Border
                        {
                            [Grid.RowProperty] = 2,
                            Background = Solid(0xFFF8FAFC),
                            BorderBrush = Solid(0xFFE2E8F0),
                            BorderThickness = new Thickness(0, 1, 0, 0),
                            Padding = new Thickness(24, 14, 24, 14),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The two close buttons of the popup bind
                                        // SorulariKapatCommand, and its start button binds the
                                        // same BaslatCommand as the footer, so starting from here
                                        // runs the same command as the main screen.
                                        [Grid.ColumnProperty] = 0,
                                        [!TextBlock.TextProperty] = new Binding("Ad"),
                                        FontSize = 13,
                                        FontWeight = FontWeight.Bold,
                                        Foreground = Solid(0xFF64748B),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        TextTrimming = TextTrimming.CharacterEllipsis
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "action-btn", "cancel" },
                                        [!Button.CommandProperty] = new Binding("SorulariKapatCommand"),
                                        Content = "Kapat",
                                        Margin = new Thickness(0, 0, 10, 0)
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "start-test-btn" },
                                        [!Button.CommandProperty] = new Binding("BaslatCommand"),
                                        MinWidth = 200,
                                        HorizontalContentAlignment = HorizontalAlignment.Center,
                                        Content = new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 8,
                                            Children =
                                            {
                                                new MaterialIcon { Kind = MaterialIconKind.PlayCircle, Width = 20, Height = 20 },
                                                new TextBlock { Text = "Bu Testi Başlat", FontWeight = FontWeight.Black, FontSize = 15 }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // Toast at the top right, shown while BildirimGorunur is true. IsHitTestVisible false lets
        // clicks pass through it to the controls below, and ZIndex 200 keeps it above both the
        // popup and the preparing overlay.
        var notification = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("BildirimGorunur"),
            IsHitTestVisible = false,
            ZIndex = 200,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 120, 32, 0),
            Width = 400,
            Background = Solid(0xFFB45309),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 14, 18, 14),
            BoxShadow = BoxShadows.Parse("0 10 24 -6 #59000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new MaterialIcon
                    {
                        // Top alignment with a top margin of 1 keeps the icon beside the first
                        // line when BildirimMetni wraps onto several lines within the width of
                        // 400.
                        [Grid.ColumnProperty] = 0,
                        Kind = MaterialIconKind.Alert,
                        Width = 24,
                        Height = 24,
                        Foreground = Solid(0xFFFFFFFF),
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 12, 0)
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("BildirimMetni"),
                        Foreground = Solid(0xFFFFFFFF),
                        FontSize = 14,
                        FontWeight = FontWeight.Bold,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };

        // Blocking overlay shown while Hazirlaniyor is true; its backdrop covers the whole view
        // like the popup's. The bar runs from 0 to HazirlanmaMaksSn with HazirlanmaGecenSn as
        // value: a maximum of 30 with 12 elapsed fills 40%. The "!" path negates
        // HazirlanmaLimitiVar, so without a limit the bar turns indeterminate and the
        // HazirlanmaSayaci text hides.
        var preparingOverlay = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("Hazirlaniyor"),
            Background = Solid(0x99000000),
            ZIndex = 100,
            Child = new Border
            {
                Background = Solid(0xFFFFFFFF),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(40, 32, 40, 32),
                BoxShadow = BoxShadows.Parse("0 20 50 -10 #40000000"),
                MinWidth = 440,
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 20,
                    Children =
                    {
                        new Border
                        {
                            // A width and height of 72 with radius 999 make a circle around the
                            // 40-unit icon.
                            Width = 72,
                            Height = 72,
                            CornerRadius = new CornerRadius(999),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Background = Solid(0xFFDBEAFE),
                            Child = new MaterialIcon
                            {
                                Kind = MaterialIconKind.CloudDownload,
                                Width = 40,
                                Height = 40,
                                Foreground = Solid(0xFF2563EB),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Mesaj"),
                            FontSize = 20,
                            FontWeight = FontWeight.Black,
                            Foreground = Solid(0xFF1E293B),
                            TextAlignment = TextAlignment.Center
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Aciklama"),
                            FontSize = 14,
                            Foreground = Solid(0xFF475569),
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new ProgressBar
                        {
                            Height = 12,
                            CornerRadius = new CornerRadius(6),
                            Minimum = 0,
                            [!RangeBase.MaximumProperty] = new Binding("HazirlanmaMaksSn"),
                            [!RangeBase.ValueProperty] = new Binding("HazirlanmaGecenSn"),
                            [!ProgressBar.IsIndeterminateProperty] = new Binding("!HazirlanmaLimitiVar"),
                            Foreground = Solid(0xFF2563EB),
                            Background = Solid(0xFFE2E8F0)
                        },
                        new TextBlock
                        {
                            [!Visual.IsVisibleProperty] = new Binding("HazirlanmaLimitiVar"),
                            [!TextBlock.TextProperty] = new Binding("HazirlanmaSayaci"),
                            FontSize = 13,
                            FontWeight = FontWeight.Bold,
                            Foreground = Solid(0xFF2563EB),
                            TextAlignment = TextAlignment.Center
                        }
                    }
                }
            }
        };

        // Two levels of layout: the inner grid carries the page with its 24 margin, while the
        // three overlays are siblings in the outer grid's one cell, so they span the whole view,
        // margin included.
        view.Content = new Grid
        {
            Children =
            {
                new Grid
                {
                    // Auto,*,Auto: header and footer keep their natural height and the tests card
                    // takes the rest.
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(24),
                    Children = { header, testsCard, footer }
                },
                questionsPopup,
                notification,
                preparingOverlay
            }
        };

        // The scope is attached to the view after both Register calls and then completed; looking
        // up "TestsGrid" or "QuestionsGrid" by name through the view goes to this scope.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();

        // Builds a brush from a packed ARGB value with alpha in the top byte: 0x00FFFFFF is fully
        // transparent white, 0xFFF8FAFC fully opaque. Each call makes a new brush; being
        // immutable, one brush can be shared by any number of setters.
        static IBrush Solid(uint color) => new ImmutableSolidColorBrush(color);
    }

    /// <summary>
    /// The view's brushes and the six cell templates of the tests grid.
    /// Each cell binds to its row, a TestListItem.
    /// </summary>
    private static class GridParts
    {
        // Focus and current-cell marks are hidden by the styles; their brushes stay transparent.
        public static IBrush FocusVisualPrimaryBrush() => Brushes.Transparent;
        public static IBrush FocusVisualSecondaryBrush() => Brushes.Transparent;
        public static IBrush CurrencyVisualPrimaryBrush() => Brushes.Transparent;
        /// <summary>
        /// Same colors as the selected and selected-hover fills; Populate stores them as the
        /// SeciliSatirFirca and SeciliSatirHoverFirca resources and the row styles read them from
        /// there.
        /// </summary>
        public static IBrush SelectedRowBrush() => Solid(0xFFE0E7FF);
        public static IBrush SelectedRowHoverBrush() => Solid(0xFFC7D2FE);

        /// <summary>Test name, led by the green check of the legend when the chosen class solved it.</summary>
        public static Control TestNameCell() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon
                {
                    // Visibility follows the row's IsSolved, so an unsolved test shows no icon and
                    // a hidden icon takes no layout space.
                    [!Visual.IsVisibleProperty] = new Binding("IsSolved"),
                    Kind = MaterialIconKind.CheckCircle,
                    Width = 18,
                    Height = 18,
                    Foreground = Solid(0xFF16A34A),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Classes = { "test-adi" },
                    [!TextBlock.TextProperty] = new Binding("TestName"),
                    FontWeight = FontWeight.Bold,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            }
        };

        /// <summary>
        /// Text and tooltip bind the same CategoryNames, so a name cut short by the ellipsis can
        /// still be read in full on hover.
        /// </summary>
        public static Control CategoryCell() => new TextBlock
        {
            Classes = { "kategori" },
            [!TextBlock.TextProperty] = new Binding("CategoryNames"),
            [!ToolTip.TipProperty] = new Binding("CategoryNames"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        /// <summary>
        /// Grade and level both go through Metin, so they share the hucre-metin class and its
        /// selected-row styling.
        /// </summary>
        public static Control GradeLevelCell() => Metin("GradeLevel");

        public static Control LevelCell() => Metin("Level");

        /// <summary>
        /// Left alignment makes the badge size to its number instead of filling the 95-wide column.
        /// </summary>
        public static Control QuestionCountCell() => new Border
        {
            Classes = { "soru-rozet" },
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Classes = { "soru-rozet-metin" },
                [!TextBlock.TextProperty] = new Binding("QuestionCount"),
                FontSize = 13,
                FontWeight = FontWeight.Bold
            }
        };

        /// <summary>"See questions": the command lives on the grid's DataContext, the row goes as parameter.</summary>
        public static Control ShowQuestionsCell() => new Button
        {
            Classes = { "gor-sorular" },
            [!Button.CommandProperty] = new Binding("DataContext.SorulariGosterCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
            },
            [!Button.CommandParameterProperty] = new Binding("."),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.EyeOutline, Width = 16, Height = 16 },
                    new TextBlock { Text = "Soruları Gör", FontWeight = FontWeight.Bold, FontSize = 13 }
                }
            }
        };

        /// <summary>
        /// Takes a binding path into the row item and returns a centered, ellipsis-trimmed text
        /// block tagged hucre-metin, so every column built this way looks alike.
        /// </summary>
        private static TextBlock Metin(string yol) => new()
        {
            Classes = { "hucre-metin" },
            [!TextBlock.TextProperty] = new Binding(yol),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        /// <summary>
        /// Repeats the local Solid of Populate, which a nested class cannot call; both build the
        /// brush the same way.
        /// </summary>
        private static IBrush Solid(uint color) => new ImmutableSolidColorBrush(color);
    }
}
