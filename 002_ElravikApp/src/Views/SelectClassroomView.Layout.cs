/*
 * Builds the classroom-selection screen's whole visual tree in code and wires every dynamic part
 * to the DataContext through string-path bindings. InitializeComponent stacks four layers in one
 * root grid: the main three-row layout, two modal overlays and a toast, each shown or hidden by a
 * bool binding. In the header, the mode-specific titles, chip sets and action sets come in pairs
 * that share a slot. Each pair is switched by IsAssignMode and its negation, so one of the pair
 * shows for a given value. Small static helpers build the repeated chips, pills, cards, buttons
 * and icons, and Solid turns each hex color string into a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class SelectClassroomView : UserControl
{
    /// <summary>
    /// Box shadow strings are in the offset-x offset-y blur spread color form read by
    /// BoxShadows.Parse. The color is #AARRGGBB, so its leading byte is the shadow's opacity.
    /// CardShadow is shared by the header, footer and empty-state cards; DialogShadow is used by
    /// the modal card in DialogOverlay.
    /// </summary>
    private const string CardShadow = "0 4 12 -4 #1A000000";
    private const string DialogShadow = "0 20 50 -10 #40000000";

    /// <summary>
    /// The Nunito font is applied only when the application resource exists and really is a
    /// FontFamily. With no current application or a missing resource, the control keeps its default
    /// font. A transparent brush, unlike no brush, lets empty areas of the control receive pointer
    /// input. Root children are added in paint order, main layout first; the dialogs and toast also
    /// carry higher ZIndex values so they draw over it.
    /// </summary>
    private void InitializeComponent()
    {
        if (Application.Current?.TryFindResource("Nunito", out var nunito) == true && nunito is FontFamily family)
            FontFamily = family;
        Background = Solid("#00FFFFFF");

        var root = new Grid { Margin = new Thickness(0) };
        root.Children.Add(BuildMainLayout());
        root.Children.Add(BuildExistingAttendanceDialog());
        root.Children.Add(BuildConfirmDialog());
        root.Children.Add(BuildToast());
        Content = root;
    }

    private Grid BuildMainLayout()
    {
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(24)
        };
        // Each child sets its own Grid.Row inside its builder (0, 1 and 2): the header and footer
        // rows are Auto and the content row takes the remaining height. These Add calls therefore
        // do not decide placement.
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildContentArea());
        layout.Children.Add(BuildFooter());
        return layout;
    }

    /// <summary>
    /// Builds the header card with three columns. The left column holds the back button, mode title
    /// and classroom picker, the stretching middle column holds the count chips, and the right
    /// column holds the mode-specific action buttons.
    /// </summary>
    private Border BuildHeader()
    {
        var backButton = new Button { Content = Icon((MaterialIconKind)538, 24) };
        backButton.Classes.Add("back-btn");
        backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));
        ToolTip.SetTip(backButton, "Geri");

        // Both titles stay in the tree, and IsAssignMode versus !IsAssignMode (Avalonia's negation
        // syntax) picks the one that shows. An invisible child takes no space in the StackPanel,
        // so the visible title sits directly after the back button.
        var attendanceTitle = ModeTitle((MaterialIconKind)69, "#E0F2FE", "#0284C7", "Yoklama Al");
        attendanceTitle.Bind(Visual.IsVisibleProperty, new Binding("!IsAssignMode"));

        var assignTitle = ModeTitle((MaterialIconKind)3447, "#EDE9FE", "#7C3AED", "Kumanda Ata");
        assignTitle.Bind(Visual.IsVisibleProperty, new Binding("IsAssignMode"));

        // The combo box lists Classrooms and shows each item's Name. SelectedItem binds two-way by
        // default in Avalonia, so a choice here writes SelectedClassroom back to the DataContext,
        // and the placeholder shows while nothing is selected. The width is clamped between 190
        // and 230.
        var classroomBox = new ComboBox
        {
            DisplayMemberBinding = new Binding("Name"),
            PlaceholderText = "Sınıf seçiniz",
            PlaceholderForeground = Solid("#94A3B8"),
            MinWidth = 190,
            MaxWidth = 230,
            Height = 44
        };
        classroomBox.Classes.Add("filtre");
        classroomBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Classrooms"));
        classroomBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedClassroom"));

        var classroomPicker = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "Sınıf:",
                    FontWeight = FontWeight.Bold,
                    FontSize = 15,
                    Foreground = Solid("#64748B"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                classroomBox
            }
        };

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { backButton, attendanceTitle, assignTitle, classroomPicker }
        };
        Grid.SetColumn(left, 0);

        // These are the attendance-mode chips. The WrapPanel moves chips onto further lines when
        // the middle column is too narrow, and each chip's bottom margin of 4 spaces the wrapped
        // lines. The absent and no-remote chips also bind their own visibility to HasAbsent and
        // HasNoRemote, while the other three always show in this mode. Example: with PresentCount
        // 18 the first chip reads "Mevcut: 18".
        var attendanceCounts = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                CountChip("#D1FAE5", "#6EE7B7", Dot("#10B981"), "PresentCount", "Mevcut: {0}", "#047857"),
                CountChip("#FFE4E6", "#FDA4AF", Dot("#F43F5E"), "PendingCount", "Bekleyen: {0}", "#BE123C"),
                CountChip("#FEE2E2", "#FCA5A5", ChipIcon((MaterialIconKind)34, "#B91C1C"), "AbsentCount", "Gelmedi: {0}", "#B91C1C", "HasAbsent"),
                CountChip("#FEF3C7", "#FCD34D", ChipIcon((MaterialIconKind)3447, "#B45309"), "NoRemoteCount", "Kumandasız: {0}", "#B45309", "HasNoRemote"),
                CountChip("#DBEAFE", "#93C5FD", Dot("#3B82F6"), "TotalCount", "Toplam: {0}", "#1E40AF")
            }
        };
        attendanceCounts.Bind(Visual.IsVisibleProperty, new Binding("!IsAssignMode"));

        // This is the assign-mode chip set. Unlike the attendance set, its absent chip has no
        // visibility path, so it shows even when AbsentCount is 0.
        var assignCounts = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                CountChip("#D1FAE5", "#6EE7B7", ChipIcon((MaterialIconKind)3447, "#047857"), "AssignedCount", "Atanmış: {0}", "#047857"),
                CountChip("#FFE4E6", "#FDA4AF", Dot("#F43F5E"), "UnassignedCount", "Atamasız: {0}", "#BE123C"),
                CountChip("#FEE2E2", "#FCA5A5", ChipIcon((MaterialIconKind)34, "#B91C1C"), "AbsentCount", "Gelmedi: {0}", "#B91C1C"),
                CountChip("#DBEAFE", "#93C5FD", Dot("#3B82F6"), "TotalCount", "Toplam: {0}", "#1E40AF")
            }
        };
        assignCounts.Bind(Visual.IsVisibleProperty, new Binding("IsAssignMode"));

        // Both chip sets share this grid's single cell and overlap, so only the one matching
        // IsAssignMode is visible.
        var counts = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 12, 0),
            Children = { attendanceCounts, assignCounts }
        };
        Grid.SetColumn(counts, 1);

        // Builds the content for the complete button: an icon and a label side by side, passed to
        // CommandButton as a control instead of a string.
        var completeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Icon((MaterialIconKind)5315, 20),
                new TextBlock { Text = "Tamamla", FontWeight = FontWeight.Black, FontSize = 15 }
            }
        };

        // The trailing strings on each call are style classes, so each button's look comes from
        // whatever styles target those classes.
        var attendanceActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                CommandButton("CancelCommand", "İptal", "action-btn", "cancel"),
                CommandButton("ResetCommand", "Sıfırla", "action-btn", "reset"),
                CommandButton("CompleteCommand", completeContent, "start-test-btn")
            }
        };
        attendanceActions.Bind(Visual.IsVisibleProperty, new Binding("!IsAssignMode"));

        // Assign mode has only a back action, bound to the same BackCommand as the header's back
        // button.
        var assignActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { CommandButton("BackCommand", "Geri", "action-btn", "cancel") }
        };
        assignActions.Bind(Visual.IsVisibleProperty, new Binding("IsAssignMode"));

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { attendanceActions, assignActions }
        };
        Grid.SetColumn(right, 2);

        // The #CC alpha makes the card about 80% opaque white (204 of 255). With Auto,*,Auto
        // columns, the left and right parts get their natural width and the middle takes what is
        // left. As a result, the chips wrap when space runs short instead of widening the outer
        // columns.
        var header = new Border
        {
            Background = Solid("#CCFFFFFF"),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 20),
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { left, counts, right }
            }
        };
        Grid.SetRow(header, 0);
        return header;
    }

    /// <summary>
    /// The content row holds two empty-state cards and a scroller of student cards, all in one
    /// cell. The cards appear only when ShowNoClassrooms or ShowNoStudents is true. The
    /// ScrollViewer has no visibility binding and is always present, listing nothing while
    /// StudentCards is empty.
    /// </summary>
    private Grid BuildContentArea()
    {
        // Each item from StudentCards, typed as StudentCard, is drawn by BuildStudentCard.
        // BuildStudentsPanel supplies the panel that arranges those cards.
        var students = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 16),
            ItemsPanel = new FuncTemplate<Panel?>(BuildStudentsPanel),
            ItemTemplate = new FuncDataTemplate<StudentCard>(BuildStudentCard)
        };
        students.Bind(ItemsControl.ItemsSourceProperty, new Binding("StudentCards"));

        // With horizontal scrolling disabled, the ScrollViewer measures its content at the
        // viewport width. The items panel thus gets a fixed width to lay out in, and only vertical
        // scrolling is possible.
        var area = new Grid
        {
            Children =
            {
                EmptyCard("ShowNoClassrooms", (MaterialIconKind)3563,
                    "Bu okulda kayıtlı sınıf yok",
                    "Sınıf eklemek için web panelini kullanın, ardından Ayarlar → Senkron ile veriyi buraya çekin"),
                EmptyCard("ShowNoStudents", (MaterialIconKind)70,
                    "Bu sınıfta aktif öğrenci yok",
                    "Web panelinden öğrenci eklendikten sonra Ayarlar → Senkron ile veriyi buraya çekin"),
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = students
                }
            }
        };
        Grid.SetRow(area, 1);
        return area;
    }

    /// <summary>
    /// Builds the footer row: a fixed title at the left, a middle cell shared by the detail pills
    /// and a hint text, and a status line at the right.
    /// </summary>
    private Border BuildFooter()
    {
        var title = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    Background = Solid("#E0E7FF"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6),
                    Child = Icon((MaterialIconKind)3447, 22, "#4F46E5")
                },
                new TextBlock
                {
                    Text = "Son Kumanda",
                    FontWeight = FontWeight.Bold,
                    FontSize = 15,
                    Foreground = Solid("#334155"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        Grid.SetColumn(title, 0);

        // Five pills show the bound LastRemoteNumber, LastBagNumber, LastReceiverId, LastKey and
        // LastBattery values. Example: with LastBattery 85 the last pill reads "Pil: %85", since
        // the format puts the percent sign before the value.
        var lastRemote = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                InfoPill("#EEF2FF", "#C7D2FE", (MaterialIconKind)3910, "#4F46E5", "LastRemoteNumber", "No: {0}", "#3730A3"),
                InfoPill("#CCFBF1", "#5EEAD4", (MaterialIconKind)1149, "#0F766E", "LastBagNumber", "Çanta: {0}", "#0F766E"),
                InfoPill("#F1F5F9", "#CBD5E1", (MaterialIconKind)7349, "#475569", "LastReceiverId", "Alıcı: {0}", "#334155"),
                InfoPill("#FEF3C7", "#FCD34D", (MaterialIconKind)3507, "#B45309", "LastKey", "Tuş: {0}", "#92400E"),
                InfoPill("#D1FAE5", "#6EE7B7", (MaterialIconKind)797, "#047857", "LastBattery", "Pil: %{0}", "#047857")
            }
        };
        lastRemote.Bind(Visual.IsVisibleProperty, new Binding("HasLastRemote"));
        Grid.SetColumn(lastRemote, 1);

        var hint = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            FontSize = 14,
            Foreground = Solid("#94A3B8"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        hint.Bind(TextBlock.TextProperty, new Binding("LastRemoteHint"));
        // The hint binds the negation of the same HasLastRemote flag as the pills, so the middle
        // column shows either the pills or the hint text.
        hint.Bind(Visual.IsVisibleProperty, new Binding("!HasLastRemote"));
        Grid.SetColumn(hint, 1);

        // MaxWidth 280 with character ellipsis cuts a long LastRemoteStatus with an ellipsis
        // instead of letting it widen the Auto column and squeeze the pills.
        var status = new TextBlock
        {
            FontSize = 13,
            Foreground = Solid("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 280,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Bind(TextBlock.TextProperty, new Binding("LastRemoteStatus"));
        Grid.SetColumn(status, 2);

        var footer = new Border
        {
            Background = Solid("#CCFFFFFF"),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 16, 0, 0),
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { title, lastRemote, hint, status }
            }
        };
        Grid.SetRow(footer, 2);
        return footer;
    }

    /// <summary>
    /// This modal shows while ShowExistingAttendanceDialog is true. Its message comes from
    /// ExistingAttendanceMessage, and its two buttons run RetakeAttendanceCommand and
    /// ContinueAttendanceCommand. It can be static because it touches no instance state. Everything
    /// dynamic reaches it through bindings that resolve against the DataContext inherited from the
    /// view.
    /// </summary>
    private static Border BuildExistingAttendanceDialog()
    {
        var message = new TextBlock
        {
            FontSize = 16,
            Foreground = Solid("#475569"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("ExistingAttendanceMessage"));

        var content = new StackPanel
        {
            Spacing = 24,
            Children =
            {
                DialogBadge("#DBEAFE", (MaterialIconKind)106, "#2563EB"),
                new StackPanel
                {
                    Spacing = 8,
                    Children = { DialogTitle("Mevcut Yoklama Bulundu"), message }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        CommandButton("RetakeAttendanceCommand", "Tekrar Yoklama", "veli-btn", "no"),
                        CommandButton("ContinueAttendanceCommand", "Devam Et", "veli-btn", "yes")
                    }
                }
            }
        };

        return DialogOverlay("ShowExistingAttendanceDialog", 600, content);
    }

    /// <summary>
    /// This confirmation modal shows while ShowConfirmDialog is true. Both its message and its
    /// confirm button label are bound (ConfirmMessage, ConfirmButtonText), so the same overlay can
    /// carry whatever text the DataContext supplies.
    /// </summary>
    private static Border BuildConfirmDialog()
    {
        var message = new TextBlock
        {
            FontSize = 15,
            Foreground = Solid("#475569"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24
        };
        message.Bind(TextBlock.TextProperty, new Binding("ConfirmMessage"));

        var confirmText = new TextBlock { FontWeight = FontWeight.Black, FontSize = 15 };
        confirmText.Bind(TextBlock.TextProperty, new Binding("ConfirmButtonText"));

        var confirmButton = CommandButton("ConfirmCommand", confirmText, "start-test-btn");
        // The padding is set as a local value after CommandButton returns. In Avalonia a local
        // value outranks style setters, so this padding wins over any padding from the
        // start-test-btn class.
        confirmButton.Padding = new Thickness(32, 14, 32, 14);

        var content = new StackPanel
        {
            Spacing = 24,
            Children =
            {
                DialogBadge("#E0E7FF", (MaterialIconKind)3743, "#4F46E5"),
                new StackPanel
                {
                    Spacing = 12,
                    Children = { DialogTitle("Onay Gerekiyor"), message }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        CommandButton("CancelConfirmCommand", "Vazgeç", "action-btn", "cancel"),
                        confirmButton
                    }
                }
            }
        };

        return DialogOverlay("ShowConfirmDialog", 560, content);
    }

    /// <summary>
    /// Builds a toast pinned to the top-right corner over everything: its ZIndex of 200 is above
    /// the dialogs' 100. Hit testing is turned off so pointer input passes through to whatever lies
    /// beneath, including an open dialog. The background brush is bound to ToastBackground rather
    /// than set here, so the DataContext chooses the color; visibility follows IsToastVisible.
    /// </summary>
    private static Border BuildToast()
    {
        var icon = Icon((MaterialIconKind)193, 24, "#FFFFFFFF");
        // Top alignment with a 1-pixel nudge keeps the icon beside the first line when the message
        // wraps onto several lines.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 12, 0);
        Grid.SetColumn(icon, 0);

        var message = new TextBlock
        {
            Foreground = Solid("#FFFFFFFF"),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        message.Bind(TextBlock.TextProperty, new Binding("ToastMessage"));
        Grid.SetColumn(message, 1);

        var toast = new Border
        {
            IsHitTestVisible = false,
            ZIndex = 200,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 120, 32, 0),
            Width = 420,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 14, 18, 14),
            BoxShadow = BoxShadows.Parse("0 10 24 -6 #59000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { icon, message }
            }
        };
        toast.Bind(Visual.IsVisibleProperty, new Binding("IsToastVisible"));
        toast.Bind(Border.BackgroundProperty, new Binding("ToastBackground"));
        return toast;
    }

    /// <summary>
    /// Builds the title block for one mode: an icon in a rounded colored badge next to large bold
    /// text. BuildHeader calls it twice with different icons and colors.
    /// </summary>
    private static StackPanel ModeTitle(MaterialIconKind kind, string badgeColor, string iconColor, string text) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    Background = Solid(badgeColor),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(8),
                    Child = Icon(kind, 28, iconColor)
                },
                new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeight.Black,
                    FontSize = 26,
                    Foreground = Solid("#334155"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

    /// <summary>
    /// Builds a pill-shaped count chip: a marker (dot or small icon) beside a text showing the
    /// bound countPath value run through format. A CornerRadius of 999 exceeds half of any chip
    /// height, so both ends are fully rounded. When visiblePath is null, the chip has no visibility
    /// binding and shows whenever its parent does.
    /// </summary>
    private static Border CountChip(string background, string border, Control marker, string countPath, string format, string foreground, string? visiblePath = null)
    {
        var text = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Solid(foreground),
            VerticalAlignment = VerticalAlignment.Center
        };
        // StringFormat applies the composite format to the bound value. For example, TotalCount 25
        // with "Toplam: {0}" displays "Toplam: 25".
        text.Bind(TextBlock.TextProperty, new Binding(countPath) { StringFormat = format });

        var chip = new Border
        {
            Background = Solid(background),
            BorderBrush = Solid(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 10, 4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { marker, text }
            }
        };
        if (visiblePath is not null)
            chip.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return chip;
    }

    /// <summary>
    /// Builds the same pill shape as CountChip but without a visibility option, and with an icon
    /// built from kind and iconColor. The footer uses it for the last-remote details.
    /// </summary>
    private static Border InfoPill(string background, string border, MaterialIconKind kind, string iconColor, string valuePath, string format, string foreground)
    {
        var icon = Icon(kind, 16, iconColor);
        icon.VerticalAlignment = VerticalAlignment.Center;

        var text = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            Foreground = Solid(foreground),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding(valuePath) { StringFormat = format });

        return new Border
        {
            Background = Solid(background),
            BorderBrush = Solid(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon, text }
            }
        };
    }

    /// <summary>
    /// Builds a centered empty-state card with a round icon badge, a title and a wrapping hint. It
    /// shows only while the bool at visiblePath is true. MaxWidth 440 makes the hint wrap instead
    /// of spanning the whole content row.
    /// </summary>
    private static Border EmptyCard(string visiblePath, MaterialIconKind kind, string title, string hint)
    {
        var icon = Icon(kind, 36, "#94A3B8");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var card = new Border
        {
            Background = Solid("#CCFFFFFF"),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(40),
            BoxShadow = BoxShadows.Parse(CardShadow),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 440,
            Child = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        Background = Solid("#F1F5F9"),
                        CornerRadius = new CornerRadius(999),
                        Width = 72,
                        Height = 72,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = icon
                    },
                    new TextBlock
                    {
                        Text = title,
                        FontSize = 17,
                        FontWeight = FontWeight.Bold,
                        Foreground = Solid("#64748B"),
                        TextAlignment = TextAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = hint,
                        FontSize = 13,
                        Foreground = Solid("#94A3B8"),
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        card.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return card;
    }

    /// <summary>
    /// Wraps dialog content in a full-area dimming layer. The outer Border stretches over the root
    /// grid with a semi-transparent black fill and ZIndex 100. Because it has a background, it
    /// takes pointer input aimed at the screen beneath. The inner white card is centered and capped
    /// at maxWidth, and the whole overlay shows only while the bool at visiblePath is true.
    /// </summary>
    private static Border DialogOverlay(string visiblePath, double maxWidth, Control content)
    {
        var overlay = new Border
        {
            Background = Solid("#99000000"),
            ZIndex = 100,
            Child = new Border
            {
                Background = Solid("#FFFFFFFF"),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(48, 40, 48, 40),
                BoxShadow = BoxShadows.Parse(DialogShadow),
                MaxWidth = maxWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = content
            }
        };
        overlay.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return overlay;
    }

    /// <summary>
    /// Builds the 72×72 circular badge holding a centered 40-pixel icon that tops each dialog.
    /// </summary>
    private static Border DialogBadge(string background, MaterialIconKind kind, string iconColor)
    {
        var icon = Icon(kind, 40, iconColor);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(999),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Solid(background),
            Child = icon
        };
    }

    private static TextBlock DialogTitle(string text) =>
        new()
        {
            Text = text,
            FontSize = 24,
            FontWeight = FontWeight.Black,
            Foreground = Solid("#1E293B"),
            TextAlignment = TextAlignment.Center
        };

    /// <summary>
    /// Creates a button with the given content (a string or a control) and adds any style classes;
    /// an empty classes array adds none. It then binds Command to commandPath on the DataContext,
    /// so the button's enabled state follows that command's CanExecute.
    /// </summary>
    private static Button CommandButton(string commandPath, object content, params string[] classes)
    {
        var button = new Button { Content = content };
        button.Classes.AddRange(classes);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Builds the 12×12 colored circle used as the marker in count chips.
    /// </summary>
    private static Ellipse Dot(string color) =>
        new()
        {
            Width = 12,
            Height = 12,
            Fill = Solid(color),
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Builds a 14-pixel icon sized for chips, centered vertically next to the chip text.
    /// </summary>
    private static MaterialIcon ChipIcon(MaterialIconKind kind, string color)
    {
        var icon = Icon(kind, 14, color);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    /// <summary>
    /// Returns a square MaterialIcon of the given size. When foreground is null no brush is set
    /// here, so the icon keeps whatever foreground it would otherwise have.
    /// </summary>
    private static MaterialIcon Icon(MaterialIconKind kind, double size, string? foreground = null)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        if (foreground is not null)
            icon.Foreground = Solid(foreground);
        return icon;
    }

    /// <summary>
    /// Parses a hex string such as "#RRGGBB" or "#AARRGGBB" into a new immutable brush on each
    /// call. Color.Parse throws on a string it cannot read, so a bad literal fails while the view
    /// is being built.
    /// </summary>
    private static IBrush Solid(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}
