/*
 * Builds the settings screen's whole control tree in code rather than from markup. The result is a
 * three-row root grid: a header card, a scrollable two-column body and a footer card, with a
 * logout confirmation overlay spanning all rows on top. BuildLayout is the entry point. Each
 * Build* method returns one detached subtree, and the small static helpers at the end create the
 * repeated cards, titles, icons and brushes. Text, visibility, enabled state and commands are
 * mostly Bindings by path with no explicit source, so they follow the inherited DataContext. One
 * NameScope is created first, filled while the login panel is built, then attached to the view and
 * completed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Elravik.App.Views;

/// <summary>
/// Ayarlar ekranı: oturum / öğretmen girişi, kumanda alıcısı, güncelleme,
/// yerel veritabanı ve çıkış onay penceresi.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Avalonia box-shadow text: X offset 0, Y offset 4, blur 12, spread -4, and a colour whose
    /// alpha byte is 0x1A. The negative spread pulls the shadow inward, so with the downward offset
    /// it shows mostly under the card. The header, the footer and every Card parse this same
    /// string.
    /// </summary>
    private const string CardShadow = "0 4 12 -4 #1A000000";

    /// <summary>
    /// Calling this builds the entire view through BuildLayout instead of loading markup, so every
    /// control, binding and registered name in the view comes from the code below.
    /// </summary>
    private void InitializeComponent() => BuildLayout(this);

    /// <summary>
    /// The name scope is created before BuildBody because the login panel registers its password
    /// box into it while being built. Only after all four root children exist is the scope attached
    /// to the view and completed.
    /// </summary>
    private static void BuildLayout(SettingsView view)
    {
        var nameScope = new NameScope();

        // The font is set on the view itself, so TextBlocks and controls below that set no
        // FontFamily of their own inherit it.
        ApplyFontResource(view);
        // ARGB 0x00FFFFFF has alpha 0, so the background is fully transparent. Whatever is behind
        // the view shows through its empty areas.
        view.Background = Brush(0x00FFFFFF);

        // Row 0 (Auto) holds the header, row 1 (star) gives the body all remaining height, and row
        // 2 (Auto) holds the footer. The 24 margin here is why the overlay later uses a margin of
        // -24.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(24)
        };
        view.Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBody(nameScope));
        root.Children.Add(BuildFooter());
        // Added last and given ZIndex 200, so when visible it draws over the header, body and
        // footer.
        root.Children.Add(BuildLogoutOverlay());

        // Attaching the scope to the view lets lookups by name, such as "SifreBox", started from
        // the view or its descendants, find the registered controls. Complete then seals the
        // scope, and Avalonia's NameScope rejects further registrations once completed.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Tries the view's own resource lookup first, then the application's resources with no theme
    /// variant. The `||` means the application is only asked when the view lookup fails, and `==
    /// true` turns a null Application.Current into false. If no FontFamily is found, the view's
    /// font is left as it was.
    /// </summary>
    private static void ApplyFontResource(SettingsView view)
    {
        object? value = null;
        var found = view.TryFindResource("Nunito", out value)
                    || Application.Current?.TryGetResource("Nunito", null, out value) == true;
        if (found && value is FontFamily family)
            view.FontFamily = family;
    }

    /// <summary>
    /// Header card for root row 0. A three-column grid holds the back button, icon badge and title
    /// on the left, the connection and licence pills in the middle, and a second "Ana Sayfa" button
    /// on the right.
    /// </summary>
    private static Border BuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var title = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The back button and the header's "Ana Sayfa" button share AnaSayfaCommand and IsLogged,
        // so both are enabled and disabled together.
        title.Children.Add(new Button
        {
            Classes = { "back-btn" },
            [!Button.CommandProperty] = new Binding("AnaSayfaCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("IsLogged"),
            [ToolTip.TipProperty] = "Ana Sayfa",
            Content = Icon((MaterialIconKind)538, 24)
        });
        title.Children.Add(new Border
        {
            Background = Brush(0xFFE0E7FF),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            Child = Icon((MaterialIconKind)2006, 28, 0xFF4F46E5)
        });
        title.Children.Add(new TextBlock
        {
            Text = "Ayarlar",
            FontWeight = FontWeight.Black,
            FontSize = 26,
            Foreground = Brush(0xFF334155),
            VerticalAlignment = VerticalAlignment.Center
        });
        grid.Children.Add(title);

        // The middle column is star-sized, so the pills stay centered in whatever width the two
        // Auto side columns leave. The 24 side margins keep them clear of the title and the right
        // button.
        var status = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 24, 0)
        };

        // The dot's Fill and the text's Foreground both bind to KumandaDurumColor, so the two
        // always change colour together. The pill's background comes separately from
        // KumandaDurumBg.
        var connection = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        connection.Children.Add(new Ellipse
        {
            Width = 10,
            Height = 10,
            [!Shape.FillProperty] = new Binding("KumandaDurumColor"),
            VerticalAlignment = VerticalAlignment.Center
        });
        connection.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("KumandaDurumText"),
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            [!TextBlock.ForegroundProperty] = new Binding("KumandaDurumColor"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // CornerRadius 999 is far larger than half of the pill's height, so the corners render
        // fully rounded into a capsule. The same value is used for every pill and circle in this
        // file.
        status.Children.Add(new Border
        {
            [!Border.BackgroundProperty] = new Binding("KumandaDurumBg"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 7),
            Child = connection
        });

        var offline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Icon returns the MaterialIcon itself, so layout properties it does not set, like
        // VerticalAlignment, are assigned afterwards.
        var offlineIcon = Icon((MaterialIconKind)1601, 15, 0xFFB45309);
        offlineIcon.VerticalAlignment = VerticalAlignment.Center;
        offline.Children.Add(offlineIcon);
        offline.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LisansBilgisi"),
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Brush(0xFFB45309),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The licence pill is shown only when LisansVar is true. The connection pill is always
        // shown.
        status.Children.Add(new Border
        {
            Background = Brush(0xFFFEF3C7),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 7),
            [!Visual.IsVisibleProperty] = new Binding("LisansVar"),
            Child = offline
        });
        grid.Children.Add(status);

        grid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "action-btn", "cancel" },
            [!Button.CommandProperty] = new Binding("AnaSayfaCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("IsLogged"),
            Content = "Ana Sayfa",
            VerticalAlignment = VerticalAlignment.Center
        });

        // Alpha 0xCC is 204 of 255, about 80% opaque white. The header, the footer and the Card
        // helper share this background, corner radius and shadow. The 16 bottom margin spaces the
        // header from the body.
        return new Border
        {
            [Grid.RowProperty] = 0,
            Background = Brush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 16),
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = grid
        };
    }

    /// <summary>
    /// Body for root row 1: a two-column grid capped at 1100 wide and centered inside a vertical
    /// ScrollViewer. With horizontal scrolling disabled, the grid is measured against the viewport
    /// width, so its two equal star columns shrink with the window instead of running off to the
    /// side. Only vertical overflow scrolls.
    /// </summary>
    private static ScrollViewer BuildBody(NameScope nameScope)
    {
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // A plain Panel stacks both children in the same cell. Their IsVisible bindings on
        // OturumAcik and !OturumAcik make exactly one of them show at a time.
        var accountPanel = new Panel();
        accountPanel.Children.Add(BuildSessionPanel());
        accountPanel.Children.Add(BuildLoginPanel(nameScope));
        // The 10 right margin here plus the right column's 10 left margin make a 20 gap between
        // the columns. Top alignment keeps this card at its own height instead of stretching to
        // match the taller right column.
        columns.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            Background = Brush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(24),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = accountPanel
        });

        var rightColumn = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 16,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Each section is wrapped by Card, so the three right-hand cards look like the left one
        // apart from its right margin.
        rightColumn.Children.Add(Card(BuildReceiverSection()));
        rightColumn.Children.Add(Card(BuildUpdateSection()));
        rightColumn.Children.Add(Card(BuildDatabaseSection()));
        columns.Children.Add(rightColumn);

        return new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = columns
        };
    }

    /// <summary>
    /// Signed-in panel, shown while OturumAcik is true. It holds a title, a bordered box with a
    /// user row and a school row split by a one-pixel rule, and the full-width sign-out button.
    /// </summary>
    private static StackPanel BuildSessionPanel()
    {
        var panel = new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("OturumAcik")
        };
        panel.Children.Add(SectionTitle((MaterialIconKind)40, 0xFFD1FAE5, 0xFF047857, "Oturum Açık"));

        var details = new StackPanel { Spacing = 14 };

        // Column 1 is set on this panel rather than inside InfoRow. InfoRow adds the panel
        // unchanged to its Auto,* grid, so without this attached value it would land in column 0
        // on top of the icon circle.
        var userInfo = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        userInfo.Children.Add(FieldLabel("Kullanıcı"));
        userInfo.Children.Add(InfoValue("OturumAdSoyad"));
        details.Children.Add(InfoRow((MaterialIconKind)14, 0xFFE0E7FF, 0xFF4F46E5, userInfo));

        // A childless Border of Height 1 with a background draws a thin divider. The vertical
        // StackPanel stretches it across the full width.
        details.Children.Add(new Border { Height = 1, Background = Brush(0xFFE2E8F0) });

        var schoolInfo = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        schoolInfo.Children.Add(FieldLabel("Okul"));
        schoolInfo.Children.Add(InfoValue("OturumOkulAdi"));
        // Hidden unless OturumOkulKoduVar is true, so the "Kurum kodu:" prefix never appears
        // without a code.
        schoolInfo.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OturumOkulKodu") { StringFormat = "Kurum kodu: {0}" },
            FontSize = 12,
            Foreground = Brush(0xFF64748B),
            [!Visual.IsVisibleProperty] = new Binding("OturumOkulKoduVar")
        });
        details.Children.Add(InfoRow((MaterialIconKind)5847, 0xFFFEF3C7, 0xFFD97706, schoolInfo));

        panel.Children.Add(new Border
        {
            Background = Brush(0xFFF8FAFC),
            BorderBrush = Brush(0xFFE2E8F0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Child = details
        });

        // Stretching the button while centering its content puts the icon and label in the middle
        // of a full-width button.
        panel.Children.Add(new Button
        {
            Classes = { "action-btn", "cancel" },
            [!Button.CommandProperty] = new Binding("CikisYapCommand"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconText((MaterialIconKind)4376, 18, "Çıkış Yap", FontWeight.Bold, 14, 8)
        });

        return panel;
    }

    /// <summary>
    /// Login form, visible while OturumAcik is false. The leading "!" in the binding path is
    /// Avalonia's negation. The two TextBoxes bind Text, which is two-way by default in Avalonia,
    /// so typed text flows into KurumKodu and Sifre.
    /// </summary>
    private static StackPanel BuildLoginPanel(NameScope nameScope)
    {
        var panel = new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("!OturumAcik")
        };
        panel.Children.Add(SectionTitle((MaterialIconKind)45, 0xFFDBEAFE, 0xFF2563EB, "Öğretmen Girişi"));

        var identifierField = new StackPanel { Spacing = 6 };
        identifierField.Children.Add(FieldLabel("Kurum Kodu / Telefon"));
        identifierField.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("KurumKodu"),
            Height = 46,
            Watermark = "Kurum kodu veya telefon numarası"
        });
        panel.Children.Add(identifierField);

        var passwordField = new StackPanel { Spacing = 6 };
        passwordField.Children.Add(FieldLabel("Şifre"));
        // PasswordChar only changes what is drawn. Text still holds the real characters, and those
        // are what the binding passes to Sifre.
        var passwordBox = new TextBox
        {
            Name = "SifreBox",
            [!TextBox.TextProperty] = new Binding("Sifre"),
            PasswordChar = '●',
            Height = 46,
            Watermark = "Şifreniz"
        };
        // Registered under the same string as its Name so that a lookup of "SifreBox" through the
        // view's scope returns this box. Registering the same name twice in one scope throws.
        nameScope.Register("SifreBox", passwordBox);
        passwordField.Children.Add(passwordBox);
        panel.Children.Add(passwordField);

        // Disabled while IsBusy is true, so the login command cannot be fired again until the
        // current attempt finishes. The progress bar below is shown on the same flag.
        panel.Children.Add(new Button
        {
            Classes = { "start-test-btn" },
            [!Button.CommandProperty] = new Binding("LoginCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconText((MaterialIconKind)4374, 20, "Giriş Yap", FontWeight.Black, 15, 8)
        });

        // A thin indeterminate bar that animates without a value. Its visibility follows the same
        // IsBusy flag that disables the login button.
        panel.Children.Add(new ProgressBar
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            IsIndeterminate = true,
            Foreground = Brush(0xFF2563EB),
            Background = Brush(0xFFE2E8F0),
            [!Visual.IsVisibleProperty] = new Binding("IsBusy")
        });

        var error = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The error icon and text sit in a horizontal row. The text wraps, and a long LoginError
        // message grows the red box downward.
        var errorIcon = Icon((MaterialIconKind)196, 20, 0xFFDC2626);
        errorIcon.VerticalAlignment = VerticalAlignment.Center;
        error.Children.Add(errorIcon);
        error.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LoginError"),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(0xFFB91C1C),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Shown only when HasLoginError is true, so an empty LoginError does not leave an
        // empty red box.
        panel.Children.Add(new Border
        {
            Background = Brush(0xFFFEE2E2),
            BorderBrush = Brush(0xFFFCA5A5),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10),
            [!Visual.IsVisibleProperty] = new Binding("HasLoginError"),
            Child = error
        });

        return panel;
    }

    /// <summary>
    /// Receiver section. Below the title, KumandaBagli picks one of two blocks: a connected box
    /// with the port name and a disconnect button, or a port picker with rescan plus a Bağlan
    /// button. A last-key box that is always present follows.
    /// </summary>
    private static StackPanel BuildReceiverSection()
    {
        var section = new StackPanel { Spacing = 16 };
        section.Children.Add(SectionTitle((MaterialIconKind)3447, 0xFFEDE9FE, 0xFF7C3AED, "Kumanda Alıcısı"));

        // With Auto,*,Auto columns, the icon and the disconnect button keep their natural widths
        // and the text column takes the rest. That is why the port text can wrap instead of
        // pushing the button out.
        var connectedGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var connectedIcon = Icon((MaterialIconKind)1690, 24, 0xFF047857);
        // Icon takes no grid position, so the column is set on the returned control through the
        // attached-property indexer.
        connectedIcon[Grid.ColumnProperty] = 0;
        connectedIcon.VerticalAlignment = VerticalAlignment.Center;
        connectedGrid.Children.Add(connectedIcon);

        var connectedText = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        connectedText.Children.Add(new TextBlock
        {
            Text = "Alıcı bağlı ve dinleniyor",
            FontSize = 14,
            FontWeight = FontWeight.Black,
            Foreground = Brush(0xFF065F46)
        });
        // StringFormat puts the bound port name into "Port: {0}". For example, a KumandaPortAdi of
        // "X" displays as "Port: X".
        connectedText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("KumandaPortAdi") { StringFormat = "Port: {0}" },
            FontSize = 12,
            Foreground = Brush(0xFF047857),
            TextWrapping = TextWrapping.Wrap
        });
        connectedGrid.Children.Add(connectedText);

        connectedGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "action-btn", "cancel" },
            [!Button.CommandProperty] = new Binding("KumandaKapatCommand"),
            VerticalAlignment = VerticalAlignment.Center,
            Content = IconText((MaterialIconKind)5402, 17, "Bağlantıyı Kes", FontWeight.Bold, 14, 6)
        });

        // Shown while KumandaBagli is true. The port picker and Bağlan button below use the
        // negated flag, so only one state is visible at a time.
        section.Children.Add(new Border
        {
            Background = Brush(0xFFECFDF5),
            BorderBrush = Brush(0xFFA7F3D0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 12),
            [!Visual.IsVisibleProperty] = new Binding("KumandaBagli"),
            Child = connectedGrid
        });

        var portField = new StackPanel
        {
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("!KumandaBagli")
        };
        portField.Children.Add(FieldLabel("Seri Port"));

        // The "*,Auto" columns let the combo box fill all the width left after the rescan button
        // and its 8 left margin.
        var portGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Items come from Portlar, and the chosen item is bound to SelectedPort. The placeholder
        // text shows while no item is selected.
        portGrid.Children.Add(new ComboBox
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "filtre" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Portlar"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPort"),
            PlaceholderText = "Port seçiniz",
            PlaceholderForeground = Brush(0xFF94A3B8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 46
        });
        portGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "action-btn", "reset" },
            [!Button.CommandProperty] = new Binding("PortlariYenileCommand"),
            [ToolTip.TipProperty] = "Portları yeniden tara",
            Margin = new Thickness(8, 0, 0, 0),
            Content = Icon((MaterialIconKind)5632, 18)
        });
        portField.Children.Add(portGrid);
        section.Children.Add(portField);

        section.Children.Add(new Button
        {
            Classes = { "action-btn", "complete" },
            [!Button.CommandProperty] = new Binding("KumandaBaglanCommand"),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("!KumandaBagli"),
            Content = IconText((MaterialIconKind)5395, 17, "Bağlan", FontWeight.Bold, 14, 6)
        });

        // Of the two TextBlocks below, exactly one is visible at a time. The hint shows while
        // HasLastKeyPress is false, and the bound LastKeyPress text shows once it is true.
        var lastKey = new StackPanel { Spacing = 6 };
        lastKey.Children.Add(FieldLabel("Son Tuş Basımı"));
        lastKey.Children.Add(new TextBlock
        {
            Text = "Bir kumanda tuşuna basın — alıcı çalışıyorsa bilgiler burada görünür",
            FontSize = 12,
            Foreground = Brush(0xFF94A3B8),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("!HasLastKeyPress")
        });
        lastKey.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastKeyPress"),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(0xFF4F46E5),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("HasLastKeyPress")
        });
        section.Children.Add(new Border
        {
            Background = Brush(0xFFF8FAFC),
            BorderBrush = Brush(0xFFE2E8F0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 12),
            Child = lastKey
        });

        return section;
    }

    /// <summary>
    /// Update section: a title row carrying a version pill, the check button, an indeterminate bar
    /// while IsCheckingUpdate is true, and a status line that is always present.
    /// </summary>
    private static StackPanel BuildUpdateSection()
    {
        var section = new StackPanel { Spacing = 16 };

        var title = SectionTitle((MaterialIconKind)1932, 0xFFFEF3C7, 0xFFD97706, "Güncelleme");
        // SectionTitle returns its horizontal StackPanel, so appending here places the version
        // pill on the same line, after the title text.
        title.Children.Add(new Border
        {
            Background = Brush(0xFFF1F5F9),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CurrentVersionText"),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFF64748B)
            }
        });
        section.Children.Add(title);

        // Disabled while IsCheckingUpdate is true, so a second check cannot start over a
        // running one.
        section.Children.Add(new Button
        {
            Classes = { "action-btn", "reset" },
            [!Button.CommandProperty] = new Binding("GuncellemeKontrolCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsCheckingUpdate"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = IconText((MaterialIconKind)7018, 18, "Güncelleme Kontrol Et", FontWeight.Bold, 14, 8)
        });

        section.Children.Add(new ProgressBar
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            IsIndeterminate = true,
            Foreground = Brush(0xFFD97706),
            Background = Brush(0xFFE2E8F0),
            [!Visual.IsVisibleProperty] = new Binding("IsCheckingUpdate")
        });

        // This line has no visibility binding, so it takes space even when UpdateStatus is empty,
        // and shows nothing in that case.
        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("UpdateStatus"),
            FontSize = 13,
            Foreground = Brush(0xFF4F46E5),
            TextWrapping = TextWrapping.Wrap
        });

        return section;
    }

    /// <summary>
    /// Database section: a title row with an optional badge, the formatted API address line, and a
    /// button that only invokes VeritabaniCommand.
    /// </summary>
    private static StackPanel BuildDatabaseSection()
    {
        var section = new StackPanel { Spacing = 16 };

        var title = SectionTitle((MaterialIconKind)2306, 0xFFE0F2FE, 0xFF0284C7, "Veritabanı");
        // The red badge appears only when YerelApi is true. The API address below is always
        // shown.
        title.Children.Add(new Border
        {
            Background = Brush(0xFFFEE2E2),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("YerelApi"),
            Child = new TextBlock
            {
                Text = "YEREL API",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFB91C1C)
            }
        });
        section.Children.Add(title);

        // StringFormat puts the bound value after "API: ". The line wraps so a long address stays
        // inside the card's width.
        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ApiAdresi") { StringFormat = "API: {0}" },
            FontSize = 12,
            Foreground = Brush(0xFF64748B),
            TextWrapping = TextWrapping.Wrap
        });

        section.Children.Add(new Button
        {
            Classes = { "action-btn", "reset" },
            [!Button.CommandProperty] = new Binding("VeritabaniCommand"),
            HorizontalAlignment = HorizontalAlignment.Left,
            [ToolTip.TipProperty] = "Senkronla gelen yerel veriyi görüntüle (salt okunur)",
            Content = IconText((MaterialIconKind)6531, 18, "Yerel Veritabanını Görüntüle", FontWeight.Bold, 14, 8)
        });

        return section;
    }

    /// <summary>
    /// Footer card for root row 2: an icon badge followed by the bound StatusMessage text. Its 16
    /// top margin mirrors the header's 16 bottom margin around the body.
    /// </summary>
    private static Border BuildFooter()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(new Border
        {
            Background = Brush(0xFFE0E7FF),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Child = Icon((MaterialIconKind)3988, 20, 0xFF4F46E5)
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
            FontSize = 13,
            Foreground = Brush(0xFF64748B),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            [Grid.RowProperty] = 2,
            Background = Brush(0xCCFFFFFF),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 14),
            Margin = new Thickness(0, 16, 0, 0),
            BoxShadow = BoxShadows.Parse(CardShadow),
            Child = content
        };
    }

    /// <summary>
    /// Logout confirmation overlay: a dimming layer over the whole view with a centered white
    /// dialog holding an icon circle, a title, the bound prompt, an optional warning box and two
    /// buttons. The whole layer is shown only while CikisOnayVisible is true.
    /// </summary>
    private static Border BuildLogoutOverlay()
    {
        var dialog = new StackPanel { Spacing = 24 };

        // Uses the same icon kind and the same rose-toned colour family as the sign-out action, at
        // a larger size inside a 72x72 circle.
        var logoutIcon = Icon((MaterialIconKind)4376, 38, 0xFFBE123C);
        logoutIcon.HorizontalAlignment = HorizontalAlignment.Center;
        logoutIcon.VerticalAlignment = VerticalAlignment.Center;
        dialog.Children.Add(new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(999),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brush(0xFFFFE4E6),
            Child = logoutIcon
        });

        var texts = new StackPanel { Spacing = 10 };
        texts.Children.Add(new TextBlock
        {
            Text = "Çıkış yap",
            FontSize = 24,
            FontWeight = FontWeight.Black,
            Foreground = Brush(0xFF1E293B),
            TextAlignment = TextAlignment.Center
        });
        // The prompt formats OturumAdSoyad into the sentence. The pending-sync box below appears only
        // when CikisUyariVar is true.
        texts.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OturumAdSoyad") { StringFormat = "{0} oturumu kapatılacak. Emin misiniz?" },
            FontSize = 16,
            Foreground = Brush(0xFF475569),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // The warning box's visibility and its text come from two separate bindings, CikisUyariVar
        // and CikisUyari, so they can differ.
        texts.Children.Add(new Border
        {
            Background = Brush(0xFFFEF3C7),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10),
            [!Visual.IsVisibleProperty] = new Binding("CikisUyariVar"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CikisUyari"),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFB45309),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }
        });
        dialog.Children.Add(texts);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Both dialog buttons only invoke commands. Hiding the overlay depends on the view model
        // changing CikisOnayVisible.
        buttons.Children.Add(new Button
        {
            Classes = { "veli-btn", "no" },
            [!Button.CommandProperty] = new Binding("CikisOnayHayirCommand"),
            Content = "Vazgeç"
        });
        buttons.Children.Add(new Button
        {
            Classes = { "veli-btn", "yes" },
            [!Button.CommandProperty] = new Binding("CikisOnayEvetCommand"),
            Content = "Evet, Çıkış Yap"
        });
        dialog.Children.Add(buttons);

        // RowSpan 3 from row 0 covers all three root rows. The -24 margin cancels the root grid's
        // 24 margin, so the dim layer reaches the view's edges. Alpha 0x99 (153 of 255, about 60%)
        // darkens what is behind it. Because this Border has a background, it also takes pointer
        // input, so clicks over it do not reach the controls underneath.
        return new Border
        {
            [Grid.RowProperty] = 0,
            [Grid.RowSpanProperty] = 3,
            Margin = new Thickness(-24),
            [!Visual.IsVisibleProperty] = new Binding("CikisOnayVisible"),
            Background = Brush(0x99000000),
            ZIndex = 200,
            Child = new Border
            {
                Background = Brush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(48, 40),
                BoxShadow = BoxShadows.Parse("0 20 50 -10 #40000000"),
                MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = dialog
            }
        };
    }

    /// <summary>
    /// Shared card look for the right-column sections: the same background, radius and shadow as
    /// the header, footer and left card, with 24 padding on every side.
    /// </summary>
    private static Border Card(Control child) => new()
    {
        Background = Brush(0xCCFFFFFF),
        CornerRadius = new CornerRadius(24),
        Padding = new Thickness(24),
        BoxShadow = BoxShadows.Parse(CardShadow),
        Child = child
    };

    /// <summary>
    /// Builds a title row of a rounded icon badge and bold text. Both colours are ARGB values
    /// passed on to Brush. The row is returned as an open StackPanel so callers can append extra
    /// items, as the update and database sections do.
    /// </summary>
    private static StackPanel SectionTitle(MaterialIconKind kind, uint badgeBackground, uint iconForeground, string text)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        title.Children.Add(new Border
        {
            Background = Brush(badgeBackground),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7),
            Child = Icon(kind, 22, iconForeground)
        });
        title.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Black,
            FontSize = 17,
            Foreground = Brush(0xFF334155),
            VerticalAlignment = VerticalAlignment.Center
        });
        return title;
    }

    /// <summary>
    /// Builds a two-column row with a 44x44 round icon badge in the Auto column. The info control
    /// is added unchanged, so it must carry its own Grid.Column of 1 to sit beside the badge rather
    /// than over it.
    /// </summary>
    private static Grid InfoRow(MaterialIconKind kind, uint circleBackground, uint iconForeground, Control info)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = Icon(kind, 24, iconForeground);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(999),
            Background = Brush(circleBackground),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        });
        row.Children.Add(info);
        return row;
    }

    /// <summary>
    /// Small bold grey label used above inputs and values. Its text is fixed, not bound.
    /// </summary>
    private static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeight.Bold,
        Foreground = Brush(0xFF64748B)
    };

    /// <summary>
    /// Bound value text for the session panel. It is larger and heavier than FieldLabel and wraps
    /// so long names or school names stay inside the card.
    /// </summary>
    private static TextBlock InfoValue(string path) => new()
    {
        [!TextBlock.TextProperty] = new Binding(path),
        FontSize = 16,
        FontWeight = FontWeight.Black,
        Foreground = Brush(0xFF1E293B),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Icon-plus-text button content. Neither part is given a foreground, so both take their colour
    /// from the hosting button's style or inherited Foreground. The spacing argument sets the gap
    /// between icon and text, for example 8 on "Çıkış Yap" and 6 on "Bağlan".
    /// </summary>
    private static StackPanel IconText(MaterialIconKind kind, double iconSize, string text, FontWeight weight, double fontSize, double spacing)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        content.Children.Add(Icon(kind, iconSize));
        content.Children.Add(new TextBlock { Text = text, FontWeight = weight, FontSize = fontSize });
        return content;
    }

    /// <summary>
    /// Creates a square icon of the given size. The `is { } color` pattern only sets Foreground
    /// when a value is passed; with null, the icon keeps whatever colour it inherits or is styled
    /// with.
    /// </summary>
    private static MaterialIcon Icon(MaterialIconKind kind, double size, uint? foreground = null)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        if (foreground is { } color)
            icon.Foreground = Brush(color);
        return icon;
    }

    /// <summary>
    /// The uint is read as 0xAARRGGBB. For example, 0xCCFFFFFF gives white at alpha 0xCC. Each call
    /// creates a new immutable brush instance.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);
}
