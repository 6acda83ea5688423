/*
 * Builds the whole question-answer screen in code: InitializeComponent passes App.Services to
 * BuildContent, which sets the font and a transparent background, places the student list in a
 * fixed left column and stacks a header, a stage and a footer on the right, then installs an empty
 * name scope. Every changing value comes from a binding whose path string is resolved against the
 * inherited DataContext, so renaming a view-model property breaks its binding without a compile
 * error. Several regions put alternative contents in one grid cell and let boolean bindings such
 * as IsQuestionMode, IsResultMode and the tab flags decide which one shows. SolidBrush turns the
 * ARGB literals used throughout into immutable brushes.
 */
namespace Elravik.App.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using Elravik.App.ViewModels;

public partial class QuestionAnswerView : UserControl
{
    /// <summary>
    /// Builds the visual tree in code rather than loading markup, passing App.Services down so the
    /// student tile template receives the same provider.
    /// </summary>
    private void InitializeComponent() => BuildContent(App.Services, this);

    /// <summary>
    /// The student answer tile: name and answer time on the left, the pressed key and the
    /// correct/wrong icon on the right, over the item's Background colour.
    /// </summary>
    private static class StudentAnswerTileTemplate
    {
        /// <summary>
        /// Called once per list item by the FuncDataTemplate in BuildStudentsPanel, so each tile is
        /// a fresh control tree. Every path bound here (Background, Foreground, NameSurname,
        /// AnswerTimeText, ShowCorrectIcon, ShowWrongIcon, AnswerText) resolves against that item,
        /// not the page, because the ItemsControl makes the item each tile's DataContext. The
        /// grid's "*,Auto" columns give the key and icons on the right only the width they need and
        /// leave the rest to the name, which is why a long name is cut off with an ellipsis instead
        /// of pushing the icons out of the tile.
        /// </summary>
        public static Control Build(IServiceProvider serviceProvider) => new Border
        {
            [!Border.BackgroundProperty] = new Binding("Background"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 3, 0, 3),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // Centring both columns vertically keeps the two-line name block and the
                        // one-line key block aligned, since their natural heights differ.
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Name and time both take the item's Foreground so the text stays
                                // readable over whatever Background colour the item supplies; the
                                // time is dimmed to 0.8 opacity and made smaller to rank below the
                                // name.
                                [!TextBlock.TextProperty] = new Binding("NameSurname"),
                                [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
                                FontWeight = FontWeight.Bold,
                                FontSize = 14,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AnswerTimeText"),
                                [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
                                FontSize = 11,
                                Opacity = 0.8,
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new MaterialIcon
                            {
                                // The two icons are stacked side by side, each with its own
                                // IsVisible binding, so the item decides whether the check, the
                                // cross, both or neither appear; both are white, relying on the
                                // tile's Background for contrast.
                                Kind = MaterialIconKind.CheckCircle,
                                Width = 18,
                                Height = 18,
                                Foreground = Brushes.White,
                                [!Visual.IsVisibleProperty] = new Binding("ShowCorrectIcon"),
                            },
                            new MaterialIcon
                            {
                                Kind = MaterialIconKind.CloseCircle,
                                Width = 18,
                                Height = 18,
                                Foreground = Brushes.White,
                                [!Visual.IsVisibleProperty] = new Binding("ShowWrongIcon"),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AnswerText"),
                                [!TextBlock.ForegroundProperty] = new Binding("Foreground"),
                                FontWeight = FontWeight.Black,
                                FontSize = 20,
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Order of work: font, background, root grid, left panel, then the right-hand grid with its
    /// three rows, and last the name scope. Each Build* method returns a self-contained subtree
    /// with its own Grid.Row or Grid.Column already set, so BuildContent only has to add them to
    /// the right parent.
    /// </summary>
    private static void BuildContent(IServiceProvider serviceProvider, QuestionAnswerView view)
    {
        // Uses the "Nunito" resource only when an application exists, the lookup succeeds and the
        // found value really is a FontFamily; in every other case the view keeps the font it
        // inherits.
        if (Application.Current is { } application
            && application.TryFindResource("Nunito", out var font)
            && font is FontFamily fontFamily)
        {
            // Setting FontFamily on the view lets every TextBlock below inherit it, since none of
            // them sets its own family.
            view.FontFamily = fontFamily;
        }

        // The alpha byte is 00, so this is fully transparent white: the view paints nothing and
        // whatever lies behind it stays visible through the semi-transparent cards.
        view.Background = SolidBrush(0x00FFFFFF);

        // The "220,*" columns give the student panel a fixed 220 pixels and hand the rest of the
        // width to the question area; the 20 pixel margin frames both.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,*"),
            Margin = new Thickness(20),
        };
        // Content is set before the children are added; this is harmless because the Grid instance
        // is the same and later additions still appear.
        view.Content = root;

        // The student panel declares Grid.Column 0 itself, so it lands in the fixed left column
        // without being positioned here.
        root.Children.Add(BuildStudentsPanel(serviceProvider));

        // Rows "Auto,*,Auto" let the header and footer take only their natural height while the
        // stage in the middle row fills everything left over.
        var main = new Grid
        {
            [Grid.ColumnProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };
        // Header, stage and footer carry their own Grid.Row values (0, 1 and 2), so the order of
        // these Add calls does not decide their position.
        main.Children.Add(BuildHeader());
        main.Children.Add(BuildStage());
        main.Children.Add(BuildFooter());
        root.Children.Add(main);

        // An empty scope is attached to the view so name lookups made from inside it stop at this
        // control instead of climbing into a parent's scope.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        // Completed straight away because none of the controls built here register a Name;
        // completion marks the scope as fully populated.
        nameScope.Complete();
    }

    /// <summary>
    /// Returns the left card: a title row and a scrolling list of student tiles, stacked in an
    /// "Auto,*" grid so the title keeps its height and the list takes the rest. The provider is
    /// only forwarded to the tile template.
    /// </summary>
    private static Border BuildStudentsPanel(IServiceProvider serviceProvider)
    {
        // Title row: an icon badge, the fixed "Öğrenciler" label and a pill showing
        // StudentCountText, laid out horizontally with 8 pixels between them.
        var header = new StackPanel
        {
            [Grid.RowProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(2, 0, 0, 12),
            Children =
            {
                new Border
                {
                    // A 9 pixel radius on an 18 pixel icon plus 5 pixels of padding on each side
                    // (28 pixels total) gives a rounded-square badge rather than a circle.
                    Background = SolidBrush(0xFFE0F2FE),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(5),
                    Child = new MaterialIcon
                    {
                        Kind = MaterialIconKind.AccountGroup,
                        Width = 18,
                        Height = 18,
                        Foreground = SolidBrush(0xFF0284C7),
                    },
                },
                new TextBlock
                {
                    Text = "Öğrenciler",
                    FontWeight = FontWeight.Black,
                    FontSize = 15,
                    Foreground = SolidBrush(0xFF334155),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new Border
                {
                    Background = SolidBrush(0xFFEEF2FF),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StudentCountText"),
                        FontSize = 11,
                        FontWeight = FontWeight.Bold,
                        Foreground = SolidBrush(0xFF4F46E5),
                    },
                },
            },
        };

        // Disabling the horizontal scroll bar makes the list measure its tiles at the viewport
        // width; without it the tiles could grow wide and the name trimming in the tile template
        // would never take effect.
        var list = new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("StudentAnswers"),
                ItemTemplate = new FuncDataTemplate<StudentAnswerItem>(
                    (_, _) => StudentAnswerTileTemplate.Build(serviceProvider)),
            },
        };

        // Alpha 0xCC is 204 of 255, about 80 percent opaque white, so the card lets the page
        // background show through slightly. The 16 pixel right margin is the gap between this card
        // and the question area.
        return new Border
        {
            [Grid.ColumnProperty] = 0,
            Background = SolidBrush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 16, 0),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { header, list },
            },
        };
    }

    /// <summary>
    /// Returns the top bar, a three-column "Auto,*,Auto" grid: title on the left, actions on the
    /// right, and a stretchable middle column shared by the progress bar and the result badge.
    /// </summary>
    private static Border BuildHeader()
    {
        // The title text comes from QuestionTitle; the help icon and its violet badge are fixed
        // decoration.
        var title = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    Background = SolidBrush(0xFFEDE9FE),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6),
                    Child = new MaterialIcon
                    {
                        Kind = MaterialIconKind.HelpCircle,
                        Width = 22,
                        Height = 22,
                        Foreground = SolidBrush(0xFF7C3AED),
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("QuestionTitle"),
                    FontWeight = FontWeight.Black,
                    FontSize = 22,
                    Foreground = SolidBrush(0xFF334155),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Progress bar and its label share one cell so the text sits on top of the bar. The whole
        // block only shows while ShowProgress is true, and the 24 pixel side margins keep it clear
        // of the title and the buttons.
        var progress = new Grid
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 24, 0),
            [!Visual.IsVisibleProperty] = new Binding("ShowProgress"),
            Children =
            {
                new ProgressBar
                {
                    // The fill fraction is AnsweredCount divided by TotalStudents because Minimum
                    // is 0; for example 12 of 30 students answered fills 40 percent of the bar.
                    // Foreground is bound so the fill colour can change with ProgressBrush.
                    Height = 26,
                    CornerRadius = new CornerRadius(999),
                    Minimum = 0,
                    [!RangeBase.MaximumProperty] = new Binding("TotalStudents"),
                    [!RangeBase.ValueProperty] = new Binding("AnsweredCount"),
                    [!TemplatedControl.ForegroundProperty] = new Binding("ProgressBrush"),
                    Background = SolidBrush(0xFFE2E8F0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ProgressText"),
                    FontWeight = FontWeight.Black,
                    FontSize = 13,
                    Foreground = SolidBrush(0xFF1E293B),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Placed in column 1 like the progress block, so both occupy the middle of the header; the
        // badge appears only while IsResultMode is true and, unlike the progress bar, is centred
        // rather than stretched.
        var resultBadge = new Border
        {
            [Grid.ColumnProperty] = 1,
            Background = SolidBrush(0xFFFCE7F3),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(16, 6, 16, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsResultMode"),
            Child = new TextBlock
            {
                Text = "Soru Sonucu",
                FontWeight = FontWeight.Black,
                FontSize = 14,
                Foreground = SolidBrush(0xFFBE185D),
            },
        };

        // Right-hand actions. Each media button has its own visibility flag (IsQuestionMode,
        // HasAudio, HasVideo), so any subset can appear; the question counter pill at the end has
        // no visibility binding and always shows.
        var actions = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Button
                {
                    // The "action-btn" and "reset" classes are the only styling hooks on these
                    // buttons; their look comes from styles defined elsewhere, not from this code.
                    Classes = { "action-btn", "reset" },
                    [!Button.CommandProperty] = new Binding("RereadQuestionCommand"),
                    [ToolTip.TipProperty] = "Soruyu tekrar oku",
                    [!Visual.IsVisibleProperty] = new Binding("IsQuestionMode"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.VolumeHigh, Width = 18, Height = 18 },
                            new TextBlock { Text = "Tekrar Oku", FontWeight = FontWeight.Bold, FontSize = 13 },
                        },
                    },
                },
                new Button
                {
                    Classes = { "action-btn", "reset" },
                    [!Button.CommandProperty] = new Binding("PlayAudioCommand"),
                    [ToolTip.TipProperty] = "Yalnızca sesi tekrar çal",
                    [!Visual.IsVisibleProperty] = new Binding("HasAudio"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.Music, Width = 18, Height = 18 },
                            new TextBlock { Text = "Sesi Çal", FontWeight = FontWeight.Bold, FontSize = 13 },
                        },
                    },
                },
                new Button
                {
                    Classes = { "action-btn", "reset" },
                    [!Button.CommandProperty] = new Binding("PlayVideoCommand"),
                    [ToolTip.TipProperty] = "Test videosunu tam ekran oynat",
                    [!Visual.IsVisibleProperty] = new Binding("HasVideo"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.PlayCircle, Width = 18, Height = 18 },
                            new TextBlock { Text = "Videoyu Oynat", FontWeight = FontWeight.Bold, FontSize = 13 },
                        },
                    },
                },
                new Border
                {
                    Background = SolidBrush(0xFFF1F5F9),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("QuestionProgressText"),
                        FontSize = 12,
                        FontWeight = FontWeight.Bold,
                        Foreground = SolidBrush(0xFF64748B),
                    },
                },
            },
        };

        // Header card in row 0 of the right-hand grid. The 16 pixel bottom margin separates it
        // from the stage, and the shadow string means no x offset, 4 pixels down, 12 pixels blur
        // and a spread of -4 with a faint black tint.
        return new Border
        {
            [Grid.RowProperty] = 0,
            Background = SolidBrush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 16),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { title, progress, resultBadge, actions },
            },
        };
    }

    /// <summary>
    /// Returns the middle card. Its inner grid has no rows or columns, so the question image, the
    /// error panel and the result view all sit in the same cell on top of each other; which ones
    /// are visible depends only on IsQuestionMode, IsImageLoadFailed and IsResultMode.
    /// </summary>
    private static Border BuildStage()
    {
        // Uniform stretch scales the image to fit the card while keeping its aspect ratio, leaving
        // empty bands on the sides or top rather than cropping.
        var questionImage = new Image
        {
            [!Image.SourceProperty] = new Binding("QuestionImage"),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsQuestionMode"),
        };

        // Shown whenever IsImageLoadFailed is true, independent of the mode flags; the 900 pixel
        // cap keeps the large wrapped ErrorMessage text from running across the full stage width.
        var imageError = new StackPanel
        {
            Spacing = 18,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsImageLoadFailed"),
            Children =
            {
                new Border
                {
                    Background = SolidBrush(0xFFFEF3C7),
                    CornerRadius = new CornerRadius(999),
                    Width = 72,
                    Height = 72,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new MaterialIcon
                    {
                        Kind = MaterialIconKind.ImageBroken,
                        Width = 36,
                        Height = 36,
                        Foreground = SolidBrush(0xFFB45309),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                    FontSize = 32,
                    FontWeight = FontWeight.Black,
                    Foreground = SolidBrush(0xFF1E293B),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "Soru görseli yüklenemedi — internet bağlantısını kontrol edip tekrar deneyin",
                    FontSize = 14,
                    Foreground = SolidBrush(0xFFB45309),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };

        // The three tab buttons each run their own command; the highlighted look comes only from
        // the "aktif" class bound below, so the command and the highlight flag must both be kept
        // in step by the view model.
        var resultsTab = new Button
        {
            Classes = { "tab-btn" },
            [!Button.CommandProperty] = new Binding("ShowResultsTabCommand"),
            Content = "Sonuçlar",
        };
        // Adds the "aktif" class to the button while IsResultsTab is true and removes it when it
        // turns false; the same pattern is used for the other two tabs.
        resultsTab.BindClass("aktif", new Binding("IsResultsTab"), null);

        var questionTab = new Button
        {
            Classes = { "tab-btn" },
            [!Button.CommandProperty] = new Binding("ShowQuestionTabCommand"),
            Content = "Soruyu Göster",
        };
        questionTab.BindClass("aktif", new Binding("IsQuestionTab"), null);

        var answerTab = new Button
        {
            Classes = { "tab-btn" },
            [!Button.CommandProperty] = new Binding("ShowAnswerTabCommand"),
            Content = "Cevap Göster",
        };
        answerTab.BindClass("aktif", new Binding("IsAnswerTab"), null);

        // Tab strip sits in row 0 of the result view; the large corner radius rounds its ends
        // fully and the 18 pixel bottom margin separates it from the tab content.
        var tabs = new Border
        {
            [Grid.RowProperty] = 0,
            Background = SolidBrush(0xFFF1F5F9),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { resultsTab, questionTab, answerTab },
            },
        };

        // Three equal "*,*,*" columns for the correct, wrong and empty counts. The side margins
        // 0/8, 8/8 and 8/0 put 16 pixels between neighbouring cards while keeping the outer edges
        // flush with the card.
        var counts = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Margin = new Thickness(0, 0, 0, 20),
            Children =
            {
                BuildCountCard(0, 0xFFD1FAE5, 0xFF6EE7B7, new Thickness(0, 0, 8, 0),
                    MaterialIconKind.CheckCircle, 0xFF047857, "Doğru", "CorrectCount"),
                BuildCountCard(1, 0xFFFFE4E6, 0xFFFDA4AF, new Thickness(8, 0, 8, 0),
                    MaterialIconKind.CloseCircle, 0xFFBE123C, "Yanlış", "WrongCount"),
                BuildCountCard(2, 0xFFF1F5F9, 0xFFCBD5E1, new Thickness(8, 0, 0, 0),
                    MaterialIconKind.MinusCircle, 0xFF64748B, "Boş", "EmptyCount"),
            },
        };

        // A ring is drawn by painting a 220 pixel disc in SuccessBrush and a 158 pixel white disc
        // over its centre; the visible band is (220 − 158) / 2 = 31 pixels wide. The text stack is
        // centred on top of both.
        var successRate = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new Ellipse
                {
                    // Only the outer disc and the percentage text are bound to SuccessBrush, so
                    // one brush change recolours both together.
                    Width = 220,
                    Height = 220,
                    [!Shape.FillProperty] = new Binding("SuccessBrush"),
                },
                new Ellipse
                {
                    Width = 158,
                    Height = 158,
                    Fill = SolidBrush(0xFFFFFFFF),
                },
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The −6 top margin on the label under this number pulls the two lines
                            // closer, which the large 46 point text would otherwise space widely.
                            [!TextBlock.TextProperty] = new Binding("SuccessRateText"),
                            FontSize = 46,
                            FontWeight = FontWeight.Black,
                            [!TextBlock.ForegroundProperty] = new Binding("SuccessBrush"),
                            TextAlignment = TextAlignment.Center,
                        },
                        new TextBlock
                        {
                            Text = "doğru",
                            FontSize = 14,
                            FontWeight = FontWeight.Bold,
                            Foreground = SolidBrush(0xFF94A3B8),
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(0, -6, 0, 0),
                        },
                    },
                },
            },
        };

        // Pill beneath the ring that repeats CorrectAnswerText; the answer tab shows the same
        // value again in a larger form.
        var correctAnswer = new Border
        {
            Background = SolidBrush(0xFFECFDF5),
            BorderBrush = SolidBrush(0xFF6EE7B7),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(20, 10, 20, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Doğru cevap:",
                        FontSize = 14,
                        Foreground = SolidBrush(0xFF047857),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("CorrectAnswerText"),
                        FontSize = 17,
                        FontWeight = FontWeight.Black,
                        Foreground = SolidBrush(0xFF047857),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };

        // Results tab: count cards in the Auto row and, in the remaining row, the ring and correct
        // answer centred vertically. Shown only while IsResultsTab is true.
        var results = new Grid
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("IsResultsTab"),
            Children =
            {
                counts,
                new StackPanel
                {
                    [Grid.RowProperty] = 1,
                    Spacing = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { successRate, correctAnswer },
                },
            },
        };

        // Same QuestionImage as the question-mode image, placed in row 1 of the result view so it
        // shares that cell with the results and answer panels and shows while IsQuestionTab is
        // true.
        var resultQuestionImage = new Image
        {
            [Grid.RowProperty] = 1,
            [!Image.SourceProperty] = new Binding("QuestionImage"),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsQuestionTab"),
        };

        // Answer tab: a correct-answer banner in the Auto row and the question image below it in
        // the fill row, so the image shrinks to make room for the banner. Shown only while
        // IsAnswerTab is true.
        var answer = new Grid
        {
            [Grid.RowProperty] = 1,
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("IsAnswerTab"),
            Children =
            {
                new Border
                {
                    [Grid.RowProperty] = 0,
                    Background = SolidBrush(0xFFECFDF5),
                    BorderBrush = SolidBrush(0xFF6EE7B7),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(24, 12, 24, 12),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 16),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            new MaterialIcon
                            {
                                Kind = MaterialIconKind.CheckCircle,
                                Width = 22,
                                Height = 22,
                                Foreground = SolidBrush(0xFF047857),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Text = "Doğru Cevap:",
                                FontSize = 16,
                                Foreground = SolidBrush(0xFF047857),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CorrectAnswerText"),
                                FontSize = 22,
                                FontWeight = FontWeight.Black,
                                Foreground = SolidBrush(0xFF047857),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                },
                new Image
                {
                    [Grid.RowProperty] = 1,
                    [!Image.SourceProperty] = new Binding("QuestionImage"),
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // Tabs take row 0; results, question image and answer all sit in row 1 and switch by their
        // tab flags. The whole block is hidden unless IsResultMode is true, so the tab flags only
        // matter in result mode.
        var resultView = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("IsResultMode"),
            Children = { tabs, results, resultQuestionImage, answer },
        };

        // Stage card in row 1, the fill row, so it takes whatever height the header and footer
        // leave. ClipToBounds stops an oversized child from drawing outside the card's bounds.
        return new Border
        {
            [Grid.RowProperty] = 1,
            Background = SolidBrush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                Children = { questionImage, imageError, resultView },
            },
        };
    }

    /// <summary>
    /// Builds one count card for the results tab. background, border and accent are ARGB values
    /// turned into brushes here; accent colours the icon, the label and the count alike. countPath
    /// is the binding path for the number, so each card reads a different property from the same
    /// DataContext.
    /// </summary>
    private static Border BuildCountCard(int column, uint background, uint border, Thickness margin,
        MaterialIconKind icon, uint accent, string label, string countPath)
    {
        // column picks the results grid column (0, 1 or 2) and margin sets the card's gaps to its
        // neighbours.
        return new Border
        {
            [Grid.ColumnProperty] = column,
            Background = SolidBrush(background),
            BorderBrush = SolidBrush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = margin,
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new StackPanel
                    {
                        // Icon and label are centred as one horizontal group above the large
                        // count.
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new MaterialIcon
                            {
                                // The icon kind and label text are passed in and fixed; only the
                                // count below is bound.
                                Kind = icon,
                                Width = 16,
                                Height = 16,
                                Foreground = SolidBrush(accent),
                            },
                            new TextBlock
                            {
                                Text = label,
                                FontWeight = FontWeight.Bold,
                                FontSize = 14,
                                Foreground = SolidBrush(accent),
                            },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(countPath),
                        FontSize = 34,
                        FontWeight = FontWeight.Black,
                        Foreground = SolidBrush(accent),
                        TextAlignment = TextAlignment.Center,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Returns the bottom bar, a "*,Auto" grid: status on the left taking the spare width, and
    /// buttons on the right sized to their content.
    /// </summary>
    private static Border BuildFooter()
    {
        // Question-mode status: a StatusText pill and a fixed hint pill listing keys. It shares
        // column 0 with the result-mode status below, and IsQuestionMode and IsResultMode decide
        // which one is visible.
        var questionStatus = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsQuestionMode"),
            Children =
            {
                new Border
                {
                    Background = SolidBrush(0xFFEEF2FF),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StatusText"),
                        FontWeight = FontWeight.Bold,
                        FontSize = 13,
                        Foreground = SolidBrush(0xFF4F46E5),
                    },
                },
                new Border
                {
                    Background = SolidBrush(0xFFF1F5F9),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(12, 6, 12, 6),
                    Child = new TextBlock
                    {
                        Text = "A / D — Sonucu göster    B — Önceki soru    C — Testi bitir",
                        FontSize = 12,
                        Foreground = SolidBrush(0xFF94A3B8),
                    },
                },
            },
        };

        // Result-mode status binds the same StatusText as the question-mode pill, but as plain
        // grey text without a pill.
        var resultStatus = new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = SolidBrush(0xFF94A3B8),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsResultMode"),
        };

        // Navigation buttons with separate visibility flags: show result with IsQuestionMode, next
        // question with CanGoNext, finish with IsLastQuestion. The exit button has no visibility
        // binding, so it is always shown.
        var buttons = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Button
                {
                    // The three main buttons share the "start-test-btn" class, so their size and
                    // colour come from one style defined outside this file.
                    Classes = { "start-test-btn" },
                    [!Button.CommandProperty] = new Binding("ShowResultCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsQuestionMode"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.CheckCircle, Width = 20, Height = 20 },
                            new TextBlock { Text = "Sonucu Göster", FontWeight = FontWeight.Black, FontSize = 15 },
                        },
                    },
                },
                new Button
                {
                    Classes = { "start-test-btn" },
                    [!Button.CommandProperty] = new Binding("NextQuestionCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("CanGoNext"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Sonraki Soru", FontWeight = FontWeight.Black, FontSize = 15 },
                            new MaterialIcon { Kind = MaterialIconKind.ArrowRight, Width = 20, Height = 20 },
                        },
                    },
                },
                new Button
                {
                    Classes = { "start-test-btn" },
                    [!Button.CommandProperty] = new Binding("FinishTestCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsLastQuestion"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.FlagCheckered, Width = 20, Height = 20 },
                            new TextBlock { Text = "Testi Bitir", FontWeight = FontWeight.Black, FontSize = 15 },
                        },
                    },
                },
                new Button
                {
                    Classes = { "action-btn", "cancel" },
                    [!Button.CommandProperty] = new Binding("ExitCommand"),
                    Content = "Çıkış (P)",
                },
            },
        };

        // Footer card in row 2; its 16 pixel top margin mirrors the header's bottom margin so the
        // stage has equal gaps above and below.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Background = SolidBrush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 16, 0, 0),
            BoxShadow = BoxShadows.Parse("0 4 12 -4 #1A000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { questionStatus, resultStatus, buttons },
            },
        };
    }

    /// <summary>
    /// The uint is read as ARGB with the alpha in the top byte: 0xCCFFFFFF is about 80 percent
    /// opaque white and 0x00FFFFFF is fully transparent. Every call creates a new immutable brush
    /// rather than reusing a shared one.
    /// </summary>
    private static IBrush SolidBrush(uint argb) => new ImmutableSolidColorBrush(argb);
}
