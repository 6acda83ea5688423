/*
 * Builds the whole reports screen in code as an Avalonia control tree, with every changing value
 * supplied by bindings resolved by property name against the view's inherited DataContext. The
 * screen has two modes: a report list and a detail view with statistics and a student answer
 * table. The view model switches between them through its IsShowingList and IsShowingDetail flags.
 * A header row, a shared content row and a footer row are stacked in one grid. A loading overlay
 * is laid on top of that grid while IsLoading holds. Finally the answer table is registered under
 * the name DetailGrid so it can be found by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Elravik.App.ViewModels;

namespace Elravik.App.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>The screen's markup: the constructor's InitializeComponent builds this layout once.</summary>
        private void InitializeComponent() => BuildLayout();

        /// <summary>
        /// Creates each region (header, report list, statistics, answer table, detail area, footer,
        /// overlay) as a local first and only then assembles them into Content. The order matters
        /// because statistics and detailGrid must exist before the detail grid that holds them, and
        /// every region must exist before the final grid refers to it. No event handlers are
        /// attached here. Mode changes, visibility and displayed values all come from bindings, so
        /// the view model drives the screen entirely through property changes and commands.
        /// </summary>
        private void BuildLayout()
        {
            // The null-conditional call yields null when there is no current Application, and "==
            // true" turns that into false, so the font stays the inherited default. The same
            // happens when the "Nunito" resource is missing or is not a FontFamily. The null
            // argument asks for the resource without naming a theme variant.
            if (Application.Current?.TryGetResource("Nunito", null, out var font) == true && font is FontFamily nunito)
            {
                // FontFamily is an inherited property, so setting it on the UserControl carries
                // the font to every TextBlock and button below that does not set its own.
                FontFamily = nunito;
            }
            // The alpha byte is 00, so the background is fully transparent but not null. In
            // Avalonia a non-null background makes the control's whole area hit-testable,
            // including the empty parts.
            Background = Brush.Parse("#00FFFFFF");

            // Row 0 header card. Its three columns are Auto, * and Auto: the title group keeps its
            // natural width on the left, the action buttons keep theirs on the right, and the
            // detail chips in the star column get all the width left between them. The #CCFFFFFF
            // background is white at alpha CC, so it is partly see-through. The 16-unit bottom
            // margin is the gap above the content row.
            var header = new Border
            {
                [Grid.RowProperty] = 0,
                Background = Brush.Parse("#CCFFFFFF"),
                CornerRadius = new CornerRadius(24.0),
                Padding = new Thickness(20.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 16.0),
                BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Left title group. A control whose IsVisible is false takes no space
                            // in the StackPanel layout. Because the two back buttons swap
                            // visibility with the mode, exactly one button slot is used at a time.
                            // The icon badge and the "Raporlar" title therefore stay in the same
                            // place in both modes.
                            [Grid.ColumnProperty] = 0,
                            Orientation = Orientation.Horizontal,
                            Spacing = 16.0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Button
                                {
                                    // Both back buttons show the same arrow icon, and exactly one
                                    // of them is visible at a time. In list mode the button runs
                                    // GeriCommand; in detail mode it runs BackToListCommand and
                                    // returns to the report list.
                                    Classes = { "back-btn" },
                                    [!Button.CommandProperty] = new Binding("GeriCommand"),
                                    [ToolTip.TipProperty] = "Geri",
                                    [!Visual.IsVisibleProperty] = new Binding("IsShowingList"),
                                    Content = new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 24, Height = 24 }
                                },
                                new Button
                                {
                                    Classes = { "back-btn" },
                                    [!Button.CommandProperty] = new Binding("BackToListCommand"),
                                    [ToolTip.TipProperty] = "Rapor listesi",
                                    [!Visual.IsVisibleProperty] = new Binding("IsShowingDetail"),
                                    Content = new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 24, Height = 24 }
                                },
                                new Border
                                {
                                    Background = Brush.Parse("#FEF3C7"),
                                    CornerRadius = new CornerRadius(12.0),
                                    Padding = new Thickness(8.0),
                                    Child = new MaterialIcon { Kind = MaterialIconKind.ChartBar, Width = 28, Height = 28, Foreground = Brush.Parse("#D97706") }
                                },
                                new TextBlock
                                {
                                    Text = "Raporlar",
                                    FontWeight = FontWeight.Black,
                                    FontSize = 26.0,
                                    Foreground = Brush.Parse("#334155"),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10.0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(24.0, 0.0, 24.0, 0.0),
                            [!Visual.IsVisibleProperty] = new Binding("IsShowingDetail"),
                            Children =
                            {
                                new Border
                                {
                                    // The three chips show TestName, TestDate and TestClassroom
                                    // and appear only in detail mode, because their parent panel
                                    // binds to IsShowingDetail. A CornerRadius of 999 is far
                                    // larger than half a chip's height, and the radius is clamped,
                                    // which gives each chip fully rounded ends. Only the test name
                                    // is limited in width: it is trimmed with an ellipsis beyond
                                    // 280 units, while the date and classroom chips grow with
                                    // their text.
                                    Background = Brush.Parse("#EEF2FF"),
                                    CornerRadius = new CornerRadius(999.0),
                                    Padding = new Thickness(14.0, 7.0, 14.0, 7.0),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("TestName"),
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 14.0,
                                        Foreground = Brush.Parse("#4F46E5"),
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        MaxWidth = 280.0
                                    }
                                },
                                new Border
                                {
                                    Background = Brush.Parse("#E0F2FE"),
                                    CornerRadius = new CornerRadius(999.0),
                                    Padding = new Thickness(14.0, 7.0, 14.0, 7.0),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("TestDate"),
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 14.0,
                                        Foreground = Brush.Parse("#0284C7")
                                    }
                                },
                                new Border
                                {
                                    Background = Brush.Parse("#F1F5F9"),
                                    CornerRadius = new CornerRadius(999.0),
                                    Padding = new Thickness(14.0, 7.0, 14.0, 7.0),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("TestClassroom"),
                                        FontSize = 13.0,
                                        Foreground = Brush.Parse("#64748B")
                                    }
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10.0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Button
                                {
                                    // Right action group. In list mode it shows Yenile
                                    // (YenileCommand) and Geri (GeriCommand). In detail mode it
                                    // shows only Listeye Dön (BackToListCommand). So each of
                                    // GeriCommand and BackToListCommand is reachable from two
                                    // buttons, one here and one arrow on the left. The class pairs
                                    // such as "action-btn" with "reset" or "cancel" only tag the
                                    // buttons for style selectors. Nothing in this method gives
                                    // them a look.
                                    Classes = { "action-btn", "reset" },
                                    [!Button.CommandProperty] = new Binding("YenileCommand"),
                                    [ToolTip.TipProperty] = "Raporları yenile",
                                    [!Visual.IsVisibleProperty] = new Binding("IsShowingList"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8.0,
                                        Children =
                                        {
                                            new MaterialIcon { Kind = MaterialIconKind.Refresh, Width = 18, Height = 18 },
                                            new TextBlock { Text = "Yenile", FontWeight = FontWeight.Bold, FontSize = 14.0 }
                                        }
                                    }
                                },
                                new Button
                                {
                                    Classes = { "action-btn", "cancel" },
                                    [!Button.CommandProperty] = new Binding("BackToListCommand"),
                                    Content = "Listeye Dön",
                                    [!Visual.IsVisibleProperty] = new Binding("IsShowingDetail")
                                },
                                new Button
                                {
                                    Classes = { "action-btn", "cancel" },
                                    [!Button.CommandProperty] = new Binding("GeriCommand"),
                                    Content = "Geri",
                                    [!Visual.IsVisibleProperty] = new Binding("IsShowingList")
                                }
                            }
                        }
                    }
                }
            };

            // List-mode content in row 1. With horizontal scrolling disabled, the ScrollViewer
            // passes its own width down, so items lay out to fit it and the list scrolls only
            // vertically. The ItemsControl takes its items from ReportList.
            // FuncDataTemplate<ReportListItem> matches only items of that type and makes a new
            // ReportItemControl for each one. The lambda ignores the item, so the control gets its
            // data from the DataContext the items presenter gives it, which is the item itself.
            // ClipToBounds keeps scrolled items from drawing outside the card.
            var reportList = new Border
            {
                [Grid.RowProperty] = 1,
                Background = Brush.Parse("#CCFFFFFF"),
                CornerRadius = new CornerRadius(24.0),
                Padding = new Thickness(16.0),
                ClipToBounds = true,
                BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
                [!Visual.IsVisibleProperty] = new Binding("IsShowingList"),
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ReportList"),
                        ItemTemplate = new FuncDataTemplate<ReportListItem>((item, _) => new Elravik.App.Controls.ReportItemControl())
                    }
                }
            };

            // Left column of the detail area, placed in column 0 of the detail grid's fixed
            // 340-unit column. Its 16-unit right margin is the gap before the table card. Inside a
            // vertically scrolling panel it stacks the whole-test section, a one-unit-high Border
            // that serves as a divider line, and the single-question section. The two sections use
            // the same counters but bind to separate Test* and Question* properties.
            var statistics = new Border
            {
                [Grid.ColumnProperty] = 0,
                Background = Brush.Parse("#CCFFFFFF"),
                CornerRadius = new CornerRadius(24.0),
                Padding = new Thickness(16.0),
                Margin = new Thickness(0.0, 0.0, 16.0, 0.0),
                BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new StackPanel
                    {
                        Spacing = 16.0,
                        Children =
                        {
                            new StackPanel
                            {
                                // The totals bound below describe the whole test, unlike the
                                // Question* values further down, which describe the selected
                                // question only.
                                Spacing = 10.0,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Section title row with an icon and the "Test
                                        // İstatistiği" label. The 4-unit left margin indents it
                                        // slightly from the tiles below.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8.0,
                                        Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                                        Children =
                                        {
                                            new MaterialIcon { Kind = MaterialIconKind.ChartBar, Width = 18, Height = 18, Foreground = Brush.Parse("#4F46E5") },
                                            new TextBlock { Text = "Test İstatistiği", FontWeight = FontWeight.Black, FontSize = 15.0, Foreground = Brush.Parse("#334155") }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                                        Children =
                                        {
                                            new Border
                                            {
                                                // 2×2 tile grid in the order Doğru, Yanlış in row 0
                                                // and Boş, Soru in row 1. Each tile has a 4-unit
                                                // margin only on its inner sides. Neighbouring tiles
                                                // are therefore 8 apart (for example 4 on the right
                                                // of this tile plus 4 on the left of the next),
                                                // while the outer edges sit flush with the card. The
                                                // number text binds TestCorrectCount,
                                                // TestWrongCount, TestEmptyCount and
                                                // TestTotalQuestions, which are shown as given with
                                                // no format.
                                                [Grid.RowProperty] = 0,
                                                [Grid.ColumnProperty] = 0,
                                                Background = Brush.Parse("#D1FAE5"),
                                                CornerRadius = new CornerRadius(16.0),
                                                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                                                Margin = new Thickness(0.0, 0.0, 4.0, 4.0),
                                                Child = new StackPanel
                                                {
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Doğru", FontSize = 11.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#047857"), TextAlignment = TextAlignment.Center },
                                                        new TextBlock { [!TextBlock.TextProperty] = new Binding("TestCorrectCount"), FontSize = 22.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#047857"), TextAlignment = TextAlignment.Center }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                [Grid.RowProperty] = 0,
                                                [Grid.ColumnProperty] = 1,
                                                Background = Brush.Parse("#FFE4E6"),
                                                CornerRadius = new CornerRadius(16.0),
                                                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                                                Margin = new Thickness(4.0, 0.0, 0.0, 4.0),
                                                Child = new StackPanel
                                                {
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Yanlış", FontSize = 11.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#BE123C"), TextAlignment = TextAlignment.Center },
                                                        new TextBlock { [!TextBlock.TextProperty] = new Binding("TestWrongCount"), FontSize = 22.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#BE123C"), TextAlignment = TextAlignment.Center }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                [Grid.RowProperty] = 1,
                                                [Grid.ColumnProperty] = 0,
                                                Background = Brush.Parse("#F1F5F9"),
                                                CornerRadius = new CornerRadius(16.0),
                                                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                                                Margin = new Thickness(0.0, 4.0, 4.0, 0.0),
                                                Child = new StackPanel
                                                {
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Boş", FontSize = 11.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#64748B"), TextAlignment = TextAlignment.Center },
                                                        new TextBlock { [!TextBlock.TextProperty] = new Binding("TestEmptyCount"), FontSize = 22.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#64748B"), TextAlignment = TextAlignment.Center }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                [Grid.RowProperty] = 1,
                                                [Grid.ColumnProperty] = 1,
                                                Background = Brush.Parse("#DBEAFE"),
                                                CornerRadius = new CornerRadius(16.0),
                                                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                                                Margin = new Thickness(4.0, 4.0, 0.0, 0.0),
                                                Child = new StackPanel
                                                {
                                                    Children =
                                                    {
                                                        new TextBlock { Text = "Soru", FontSize = 11.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#1E40AF"), TextAlignment = TextAlignment.Center },
                                                        new TextBlock { [!TextBlock.TextProperty] = new Binding("TestTotalQuestions"), FontSize = 22.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#1E40AF"), TextAlignment = TextAlignment.Center }
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        Background = Brush.Parse("#F8FAFC"),
                                        BorderBrush = Brush.Parse("#E2E8F0"),
                                        BorderThickness = new Thickness(1.0),
                                        CornerRadius = new CornerRadius(16.0),
                                        Padding = new Thickness(14.0, 12.0, 14.0, 12.0),
                                        Child = new StackPanel
                                        {
                                            Spacing = 8.0,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // With Auto,* columns and right-aligned text, the
                                                    // value is pushed to the right edge. The format puts
                                                    // the percent sign before the number, so a
                                                    // TestSuccessRate of 75 shows as "%75".
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                    Children =
                                                    {
                                                        new TextBlock { [Grid.ColumnProperty] = 0, Text = "Başarı oranı", FontSize = 12.0, Foreground = Brush.Parse("#64748B") },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            [!TextBlock.TextProperty] = new Binding("TestSuccessRate") { StringFormat = "%{0}" },
                                                            FontSize = 13.0,
                                                            FontWeight = FontWeight.Black,
                                                            Foreground = Brush.Parse("#334155"),
                                                            TextAlignment = TextAlignment.Right
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new Border
                            {
                                Height = 1.0,
                                Background = Brush.Parse("#E2E8F0")
                            },
                            new StackPanel
                            {
                                Spacing = 10.0,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // This section shows figures for a single question. The
                                        // hint and the details below it swap on HasSelectedQuestion: the
                                        // hint binds to "!HasSelectedQuestion", the negated value, so
                                        // exactly one of the two is visible.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8.0,
                                        Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                                        Children =
                                        {
                                            new MaterialIcon { Kind = MaterialIconKind.HelpCircleOutline, Width = 18, Height = 18, Foreground = Brush.Parse("#7C3AED") },
                                            new TextBlock { Text = "Soru İstatistiği", FontWeight = FontWeight.Black, FontSize = 15.0, Foreground = Brush.Parse("#334155") }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Text = "Sağdaki tablodan bir satıra tıklayın",
                                        FontSize = 12.0,
                                        Foreground = Brush.Parse("#94A3B8"),
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(4.0, 0.0, 4.0, 0.0),
                                        [!Visual.IsVisibleProperty] = new Binding("!HasSelectedQuestion")
                                    },
                                    new StackPanel
                                    {
                                        Spacing = 10.0,
                                        [!Visual.IsVisibleProperty] = new Binding("HasSelectedQuestion"),
                                        Children =
                                        {
                                            new Border
                                            {
                                                // Shown only while HasSelectedQuestion is true. The
                                                // title box displays SelectedQuestionTitle with
                                                // wrapping, so a long question text grows the box
                                                // downward instead of being cut off. The 340-unit
                                                // column width limits it horizontally.
                                                Background = Brush.Parse("#F5F3FF"),
                                                BorderBrush = Brush.Parse("#DDD6FE"),
                                                BorderThickness = new Thickness(1.0),
                                                CornerRadius = new CornerRadius(16.0),
                                                Padding = new Thickness(14.0, 12.0, 14.0, 12.0),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("SelectedQuestionTitle"),
                                                    FontSize = 13.0,
                                                    FontWeight = FontWeight.Bold,
                                                    Foreground = Brush.Parse("#5B21B6"),
                                                    TextWrapping = TextWrapping.Wrap
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                                                Children =
                                                {
                                                    new Border
                                                    {
                                                        // Three equal star columns for Doğru, Yanlış and Boş
                                                        // of the selected question, bound to
                                                        // QuestionCorrectCount, QuestionWrongCount and
                                                        // QuestionEmptyCount. Margins of 3 on the inner
                                                        // sides only make each gap 6 (3 plus 3) and keep the
                                                        // outer tiles flush. This row has no total tile,
                                                        // unlike the 2×2 test grid. The success rate under
                                                        // it uses the same "%{0}" format as the test rate,
                                                        // so a QuestionSuccessRate of 40 shows as "%40".
                                                        [Grid.ColumnProperty] = 0,
                                                        Background = Brush.Parse("#D1FAE5"),
                                                        CornerRadius = new CornerRadius(14.0),
                                                        Padding = new Thickness(8.0),
                                                        Margin = new Thickness(0.0, 0.0, 3.0, 0.0),
                                                        Child = new StackPanel
                                                        {
                                                            Children =
                                                            {
                                                                new TextBlock { Text = "Doğru", FontSize = 10.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#047857"), TextAlignment = TextAlignment.Center },
                                                                new TextBlock { [!TextBlock.TextProperty] = new Binding("QuestionCorrectCount"), FontSize = 18.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#047857"), TextAlignment = TextAlignment.Center }
                                                            }
                                                        }
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Background = Brush.Parse("#FFE4E6"),
                                                        CornerRadius = new CornerRadius(14.0),
                                                        Padding = new Thickness(8.0),
                                                        Margin = new Thickness(3.0, 0.0, 3.0, 0.0),
                                                        Child = new StackPanel
                                                        {
                                                            Children =
                                                            {
                                                                new TextBlock { Text = "Yanlış", FontSize = 10.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#BE123C"), TextAlignment = TextAlignment.Center },
                                                                new TextBlock { [!TextBlock.TextProperty] = new Binding("QuestionWrongCount"), FontSize = 18.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#BE123C"), TextAlignment = TextAlignment.Center }
                                                            }
                                                        }
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 2,
                                                        Background = Brush.Parse("#F1F5F9"),
                                                        CornerRadius = new CornerRadius(14.0),
                                                        Padding = new Thickness(8.0),
                                                        Margin = new Thickness(3.0, 0.0, 0.0, 0.0),
                                                        Child = new StackPanel
                                                        {
                                                            Children =
                                                            {
                                                                new TextBlock { Text = "Boş", FontSize = 10.0, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#64748B"), TextAlignment = TextAlignment.Center },
                                                                new TextBlock { [!TextBlock.TextProperty] = new Binding("QuestionEmptyCount"), FontSize = 18.0, FontWeight = FontWeight.Black, Foreground = Brush.Parse("#64748B"), TextAlignment = TextAlignment.Center }
                                                            }
                                                        }
                                                    }
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                Margin = new Thickness(4.0, 0.0, 4.0, 0.0),
                                                Children =
                                                {
                                                    new TextBlock { [Grid.ColumnProperty] = 0, Text = "Başarı oranı", FontSize = 12.0, Foreground = Brush.Parse("#64748B") },
                                                    new TextBlock
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        [!TextBlock.TextProperty] = new Binding("QuestionSuccessRate") { StringFormat = "%{0}" },
                                                        FontSize = 13.0,
                                                        FontWeight = FontWeight.Black,
                                                        Foreground = Brush.Parse("#334155"),
                                                        TextAlignment = TextAlignment.Right
                                                    }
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

            // Answer table for detail mode, filled from DetailItems. IsReadOnly blocks cell
            // editing, and Single selection lets only one row be selected at a time.
            // CanUserSortColumns lets a header click reorder the rows without changing the source
            // collection. Nothing in this method connects row selection to the selected-question
            // properties. The "DetailGrid" name is only a property value until it is registered in
            // the name scope at the end of the method. The cell templates below ignore their item
            // parameter, so each cell's bindings resolve against the row item through DataContext.
            var detailGrid = new DataGrid
            {
                [!DataGrid.ItemsSourceProperty] = new Binding("DetailItems"),
                IsReadOnly = true,
                CanUserSortColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                SelectionMode = DataGridSelectionMode.Single,
                Background = Brush.Parse("#FFFFFFFF"),
                Name = "DetailGrid",
                Columns =
                {
                    new DataGridTemplateColumn
                    {
                        // Fixed 10-unit column with an empty header. The 4-unit bar is centred in
                        // it and stretched to the row height less 2 units at the top and bottom.
                        // Because the bar's IsVisible is bound, rows where IsHighlighted is false
                        // show an empty cell of the same width, so the other columns never shift.
                        Header = "",
                        Width = new DataGridLength(10),
                        // Seçilen sorunun satırlarını işaretleyen sarı çubuk (IsHighlighted).
                        CellTemplate = new FuncDataTemplate<ReportDetailItem>((item, _) => new Border
                        {
                            Background = Brush.Parse("#FBBF24"),
                            Width = 4,
                            CornerRadius = new CornerRadius(2.0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Stretch,
                            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                            [!Visual.IsVisibleProperty] = new Binding("IsHighlighted")
                        })
                    },
                    new DataGridTextColumn
                    {
                        Header = "Öğrenci",
                        Binding = new Binding("StudentName"),
                        Width = new DataGridLength(170)
                    },
                    new DataGridTemplateColumn
                    {
                        Header = "Durum",
                        Width = new DataGridLength(100),
                        // Doğru / Yanlış / Boş rozeti (CevapDurumu, DurumColor, DurumBg).
                        CellTemplate = new FuncDataTemplate<ReportDetailItem>((item, _) => StatusBadgeTemplate.Build(App.Services))
                    },
                    new DataGridTextColumn
                    {
                        Header = "Cevap",
                        Binding = new Binding("Answer"),
                        Width = new DataGridLength(90)
                    },
                    new DataGridTextColumn
                    {
                        Header = "Doğru Cevap",
                        Binding = new Binding("CorrectAnswer"),
                        Width = new DataGridLength(110)
                    },
                    new DataGridTextColumn
                    {
                        Header = "Süre",
                        Binding = new Binding("AnswerTimeText"),
                        Width = new DataGridLength(80)
                    },
                    new DataGridTextColumn
                    {
                        Header = "Soru",
                        Binding = new Binding("QuestionTitle"),
                        Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                    }
                }
            };

            // Detail-mode content, sharing row 1 with the report list and shown only when
            // IsShowingDetail is true. The "340,*" columns give the statistics a fixed 340 units
            // and the table card everything left. For example, 1200 units of width minus the
            // 24-unit margins on both sides leaves 1152, so the table card gets 812, including the
            // statistics' 16-unit right margin. The inner Border has ClipToBounds and a 16-unit
            // radius so the table's square corners are cut to the rounded frame.
            var detail = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("340,*"),
                [!Visual.IsVisibleProperty] = new Binding("IsShowingDetail"),
                Children =
                {
                    statistics,
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Background = Brush.Parse("#CCFFFFFF"),
                        CornerRadius = new CornerRadius(24.0),
                        Padding = new Thickness(16.0),
                        BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
                        Child = new Border
                        {
                            CornerRadius = new CornerRadius(16.0),
                            ClipToBounds = true,
                            BorderBrush = Brush.Parse("#E2E8F0"),
                            BorderThickness = new Thickness(1.0),
                            Child = detailGrid
                        }
                    }
                }
            };

            // The footer is in row 2 and is visible in both modes. It shows Status, and a
            // long message is not wrapped.
            var footer = new Border
            {
                [Grid.RowProperty] = 2,
                Background = Brush.Parse("#CCFFFFFF"),
                CornerRadius = new CornerRadius(24.0),
                Padding = new Thickness(20.0, 14.0, 20.0, 14.0),
                Margin = new Thickness(0.0, 16.0, 0.0, 0.0),
                BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Left footer group with an icon badge and the Status text. It sits in
                            // an Auto column, so it takes its natural width. The star column next
                            // to it has no children and only fills the rest of the footer.
                            [Grid.ColumnProperty] = 0,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10.0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Border
                                {
                                    // Fixed information icon. Its badge uses the same amber
                                    // colours as the header and overlay badges.
                                    Background = Brush.Parse("#FEF3C7"),
                                    CornerRadius = new CornerRadius(10.0),
                                    Padding = new Thickness(6.0),
                                    Child = new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 20, Height = 20, Foreground = Brush.Parse("#D97706") }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Status"),
                                    FontSize = 13.0,
                                    Foreground = Brush.Parse("#64748B"),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        }
                    }
                }
            };

            // Covers the whole view while IsLoading is true. It sits in the same single cell as
            // the main layout grid and is added after it, and ZIndex 100 also keeps it above any
            // sibling with a lower z-index. The #99000000 background is partly transparent black.
            // Because it is non-null, the overlay is hit-testable across its full area, so pointer
            // input lands on it instead of the controls underneath. The white card is centred and
            // at least 380 units wide.
            var loadingOverlay = new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                Background = Brush.Parse("#99000000"),
                ZIndex = 100,
                Child = new Border
                {
                    Background = Brush.Parse("#FFFFFFFF"),
                    CornerRadius = new CornerRadius(24.0),
                    Padding = new Thickness(40.0, 32.0, 40.0, 32.0),
                    BoxShadow = BoxShadows.Parse("0 20 50 -10 #40000000"),
                    MinWidth = 380,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Spacing = 18.0,
                        Children =
                        {
                            new Border
                            {
                                // A 64×64 badge with a 999 corner radius, clamped to 32, so it is
                                // a circle holding the centred 32-unit chart icon. Below it,
                                // LoadingText supplies the message, and the ProgressBar is
                                // indeterminate, so it animates without any bound value and shows
                                // no amount of progress.
                                Width = 64,
                                Height = 64,
                                CornerRadius = new CornerRadius(999.0),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Background = Brush.Parse("#FEF3C7"),
                                Child = new MaterialIcon
                                {
                                    Kind = MaterialIconKind.ChartBar,
                                    Width = 32,
                                    Height = 32,
                                    Foreground = Brush.Parse("#D97706"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LoadingText"),
                                FontSize = 17.0,
                                FontWeight = FontWeight.Black,
                                Foreground = Brush.Parse("#1E293B"),
                                TextAlignment = TextAlignment.Center
                            },
                            new ProgressBar
                            {
                                Height = 10,
                                CornerRadius = new CornerRadius(5.0),
                                IsIndeterminate = true,
                                Foreground = Brush.Parse("#D97706"),
                                Background = Brush.Parse("#E2E8F0")
                            }
                        }
                    }
                }
            };

            // The outer grid has one cell, so the padded layout grid and the overlay share it. The
            // 24-unit margin is on the inner grid only, which lets the overlay cover the margin
            // area as well as the cards.
            Content = new Grid
            {
                Children =
                {
                    new Grid
                    {
                        // Row 0 holds the header, row 1 the content and row 2 the footer. The
                        // report list and the detail grid both sit in row 1, and only their
                        // IsShowingList and IsShowingDetail bindings keep them from overlapping.
                        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                        Margin = new Thickness(24.0),
                        Children =
                        {
                            header,
                            reportList,
                            detail,
                            footer
                        }
                    },
                    loadingOverlay
                }
            };

            // The tree is built in code rather than loaded from markup, so setting Name on the
            // DataGrid does not add it to any lookup table by itself. A scope is created here to
            // make the name resolvable.
            var nameScope = new NameScope();
            // DetailGrid is the only control registered. Named lookups against this view, such as
            // FindControl<DataGrid>("DetailGrid"), find only it.
            nameScope.Register("DetailGrid", detailGrid);
            // Attaching the scope to the view makes it the scope that name lookups starting from
            // this control or its descendants use.
            NameScope.SetNameScope(this, nameScope);
            // Completing the scope marks registration as finished. The Register call above must
            // therefore run before this line.
            nameScope.Complete();
        }
    }
}
