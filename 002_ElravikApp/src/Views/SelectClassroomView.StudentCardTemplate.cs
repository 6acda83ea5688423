/*
 * Builds, in code, the control tree for one student card: a button holding a fixed-size bordered
 * grid whose rows hold a header with status marks and avatar, a name banner, and two footers that
 * share one cell. Most elements bind to the card's own data context, the student item, through
 * paths such as IsHere, NameSurname and AvatarImage. Commands and pairing mode are read from the
 * enclosing ItemsControl's DataContext through FromClassroom. Converters are fetched from
 * application resources while Build runs, so the application and those resource keys must exist
 * before the first card is built. Build is the entry point, and the helpers each return a finished
 * part that Build attaches in order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Elravik.App.Models;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class SelectClassroomView : UserControl
{
    private partial class StudentCardTemplate
    {
        /// <summary>
        /// These brushes are created once for the type and reused by every card and by several
        /// elements within one card, so no per-card brush objects are made.
        /// </summary>
        private static readonly IBrush White = new ImmutableSolidColorBrush(0xFFFFFFFF);
        private static readonly IBrush Rose = new ImmutableSolidColorBrush(0xFFE11D48);
        private static readonly IBrush FooterBackground = new ImmutableSolidColorBrush(0xFFF8FAFC);

        /// <summary>
        /// Each call returns a new, independent tree. Nothing is cached between calls except the
        /// static brushes, so every student item gets its own controls and bindings.
        /// </summary>
        public static object Build()
        {
            var cardButton = new Button();
            cardButton.Classes.Add("student-card-btn");
            // The command is resolved from the ItemsControl's DataContext, not from the student
            // item, so one classroom-level command serves every card.
            cardButton.Bind(Button.CommandProperty, FromClassroom("SelectStudentCommand"));
            // An empty Binding targets the card's own DataContext, so the command receives the
            // student item whose card was clicked.
            cardButton.Bind(Button.CommandParameterProperty, new Binding());
            cardButton.ContextFlyout = BuildContextMenu();

            var card = new Border
            {
                Margin = new Thickness(8),
                Width = 220,
                Height = 300
            };
            card.Classes.Add("student-card");
            // Each BindClass adds its style class while the bound value is true and removes it
            // when false. Several classes can be on at once, for example selected and absent
            // together.
            card.BindClass("active", new Binding("IsHere"), null);
            card.BindClass("selected", new Binding("IsSelected"), null);
            card.BindClass("absent", new Binding("IsAbsent"), null);
            card.BindClass("nokumanda", new Binding("KumandaEksik"), null);
            card.BindClass("sirada", new Binding("IsNextInQueue"), null);
            cardButton.Content = card;

            // The star row takes whatever height the two Auto rows leave inside the 300-unit card.
            // ClipToBounds keeps overflowing header content from drawing past the card.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ClipToBounds = true
            };
            card.Child = layout;

            // Each part sets its own row with Grid.SetRow. Add order matters only where parts
            // share a cell, as the two footers do.
            layout.Children.Add(BuildHeader());
            layout.Children.Add(BuildNameBanner());
            layout.Children.Add(BuildRemoteFooter());
            // Both footers are placed in row 2 by CreateFooter, so they share one cell. If
            // IsYoklamaModu and IsPairingMode are both true, the pairing footer is drawn over the
            // remote footer because it is added later.
            layout.Children.Add(BuildPairingFooter());

            return cardButton;
        }

        /// <summary>
        /// The flyout holds two items bound to the same ToggleAbsentCommand on the student item.
        /// Their visibility is bound to IsAbsent and its negation, so only one entry shows at a
        /// time.
        /// </summary>
        private static MenuFlyout BuildContextMenu()
        {
            var markAbsent = new MenuItem
            {
                Header = "Gelmedi olarak işaretle",
                Icon = new MaterialIcon
                {
                    Kind = MaterialIconKind.AccountCancel,
                    Foreground = Rose
                }
            };
            markAbsent.Bind(MenuItem.CommandProperty, new Binding("ToggleAbsentCommand"));
            // In an Avalonia binding path, a leading "!" negates the boolean, so this item shows
            // only while IsAbsent is false.
            markAbsent.Bind(Visual.IsVisibleProperty, new Binding("!IsAbsent"));

            var unmarkAbsent = new MenuItem
            {
                Header = "Gelmedi işaretini kaldır",
                Icon = new MaterialIcon
                {
                    Kind = MaterialIconKind.AccountCheck,
                    Foreground = new ImmutableSolidColorBrush(0xFF047857)
                }
            };
            unmarkAbsent.Bind(MenuItem.CommandProperty, new Binding("ToggleAbsentCommand"));
            unmarkAbsent.Bind(Visual.IsVisibleProperty, new Binding("IsAbsent"));

            var flyout = new MenuFlyout();
            flyout.Items.Add(markAbsent);
            flyout.Items.Add(unmarkAbsent);
            return flyout;
        }

        /// <summary>
        /// The header grid has no row or column definitions, so every child sits in the same cell
        /// and is placed by its alignment. When IsHere and IsSelected are both true, the selected
        /// mark, added later, draws over the top-right wifi icon. Likewise, if IsNextInQueue and
        /// IsAbsent are both true, the second badge covers the first at top left.
        /// </summary>
        private static Grid BuildHeader()
        {
            var header = new Grid
            {
                MinHeight = 140,
                Margin = new Thickness(16, 20, 16, 12)
            };
            Grid.SetRow(header, 0);

            var activeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Wifi,
                Width = 22,
                Height = 22,
                Foreground = new ImmutableSolidColorBrush(0xFF10B981),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The active icon has no converter; it shows exactly while IsHere is true.
            activeIcon.Bind(Visual.IsVisibleProperty, new Binding("IsHere"));
            header.Children.Add(activeIcon);

            // Both badges use the same top-left position, so only their order in Children decides
            // which is in front.
            header.Children.Add(BuildBadge("SIRADAKİ", new ImmutableSolidColorBrush(0xFF4F46E5), "IsNextInQueue"));
            header.Children.Add(BuildBadge("GELMEDİ", Rose, "IsAbsent"));

            // A CornerRadius of 999 is far more than half of 26, so the rounded corners meet and
            // the mark renders as a circle.
            var selectedMark = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF6366F1),
                CornerRadius = new CornerRadius(999),
                Width = 26,
                Height = 26,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new MaterialIcon
                {
                    Kind = MaterialIconKind.Check,
                    Width = 16,
                    Height = 16,
                    Foreground = White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            selectedMark.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            header.Children.Add(selectedMark);

            // The 999 radius together with ClipToBounds crops whatever the avatar holds to a 96 by
            // 96 circle.
            var avatar = new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new CornerRadius(999),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Background follows IsHere through a converter resource, so active and inactive
            // cards can differ in colour.
            avatar.Bind(Border.BackgroundProperty, new Binding("IsHere")
            {
                Converter = Converter("StudentAvatarBgConverter")
            });

            // The Panel layers the photo and the default icon in the same space; visibility
            // decides which one shows.
            var avatarContent = new Panel();
            avatar.Child = avatarContent;

            // UniformToFill scales the photo to cover the whole circle and crops the overflow, so
            // non-square photos are not distorted.
            var photo = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            photo.Bind(Image.SourceProperty, new Binding("AvatarImage"));
            // photo and defaultAvatar use the same converter, with the "invert" parameter on the
            // avatar, so that exactly one of them is visible for a given AvatarImage value.
            photo.Bind(Visual.IsVisibleProperty, new Binding("AvatarImage")
            {
                Converter = Converter("NullOrEmptyToBoolConverter")
            });
            avatarContent.Children.Add(photo);

            var defaultAvatar = new MaterialIcon
            {
                Kind = MaterialIconKind.Account,
                Width = 56,
                Height = 56,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The default icon's colour follows IsHere through its own converter, separate from
            // the background converter, so icon and background can contrast in both states.
            defaultAvatar.Bind(MaterialIcon.ForegroundProperty, new Binding("IsHere")
            {
                Converter = Converter("StudentIconColorConverter")
            });
            defaultAvatar.Bind(Visual.IsVisibleProperty, new Binding("AvatarImage")
            {
                Converter = Converter("NullOrEmptyToBoolConverter"),
                ConverterParameter = "invert"
            });
            avatarContent.Children.Add(defaultAvatar);

            header.Children.Add(avatar);
            return header;
        }

        /// <summary>
        /// visibilityPath is a binding path on the student item. The badge shows while that value
        /// is true, so any boolean property can drive a new badge.
        /// </summary>
        private static Border BuildBadge(string text, IBrush background, string visibilityPath)
        {
            var badge = new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10,
                    FontWeight = FontWeight.Black,
                    Foreground = White
                }
            };
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return badge;
        }

        /// <summary>
        /// The banner sits in the Auto row 1, so its height follows the name text, which wraps to
        /// at most two lines.
        /// </summary>
        private static Border BuildNameBanner()
        {
            var banner = new Border
            {
                Padding = new Thickness(12, 10, 12, 10)
            };
            Grid.SetRow(banner, 1);
            // Like the avatar, the banner's background is chosen from IsHere by a converter
            // resource, so presence changes both together.
            banner.Bind(Border.BackgroundProperty, new Binding("IsHere")
            {
                Converter = Converter("StudentBannerBgConverter")
            });

            var name = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                Foreground = White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2
            };
            name.Bind(TextBlock.TextProperty, new Binding("NameSurname"));
            banner.Child = name;

            return banner;
        }

        /// <summary>
        /// Visibility comes from the student item's IsYoklamaModu, so this footer can differ from
        /// card to card, unlike the pairing footer.
        /// </summary>
        private static Border BuildRemoteFooter()
        {
            var footer = CreateFooter();
            footer.Bind(Visual.IsVisibleProperty, new Binding("IsYoklamaModu"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            footer.Child = content;

            var remoteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Gamepad,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon and the text share YoklamaKumandaColor so they always change colour together. The
            // battery parts use BatteryColor in the same way.
            remoteIcon.Bind(MaterialIcon.ForegroundProperty, new Binding("YoklamaKumandaColor"));
            content.Children.Add(remoteIcon);

            var remoteText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            remoteText.Bind(TextBlock.TextProperty, new Binding("YoklamaKumandaText"));
            remoteText.Bind(TextBlock.ForegroundProperty, new Binding("YoklamaKumandaColor"));
            content.Children.Add(remoteText);

            var battery = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The whole battery group hides through one binding on HasBattery, so its icon and
            // text never show apart.
            battery.Bind(Visual.IsVisibleProperty, new Binding("HasBattery"));
            content.Children.Add(battery);

            var batteryIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Battery,
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            batteryIcon.Bind(MaterialIcon.ForegroundProperty, new Binding("BatteryColor"));
            battery.Children.Add(batteryIcon);

            var batteryText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            batteryText.Bind(TextBlock.TextProperty, new Binding("BatteryText"));
            batteryText.Bind(TextBlock.ForegroundProperty, new Binding("BatteryColor"));
            battery.Children.Add(batteryText);

            return footer;
        }

        /// <summary>
        /// Visibility comes from the classroom's IsPairingMode through FromClassroom, so every card
        /// shows or hides this footer together.
        /// </summary>
        private static Border BuildPairingFooter()
        {
            var footer = CreateFooter();
            footer.Bind(Visual.IsVisibleProperty, FromClassroom("IsPairingMode"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            footer.Child = content;

            var remoteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Gamepad,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Icon and label share JoystickSerialLabelColor, so they change colour together.
            remoteIcon.Bind(MaterialIcon.ForegroundProperty, new Binding("JoystickSerialLabelColor"));
            content.Children.Add(remoteIcon);

            var pairingText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            pairingText.Bind(TextBlock.TextProperty, new Binding("JoystickSerialLabel"));
            pairingText.Bind(TextBlock.ForegroundProperty, new Binding("JoystickSerialLabelColor"));
            content.Children.Add(pairingText);

            var removeButton = new Button
            {
                Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = 14,
                    Height = 14
                }
            };
            removeButton.Classes.Add("kumanda-kaldir-btn");
            ToolTip.SetTip(removeButton, "Kumandayı kaldır");
            // This uses the same converter as the photo, without "invert", so the remove button
            // follows CurrentJoystickSerial the way the photo follows AvatarImage.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("CurrentJoystickSerial")
            {
                Converter = Converter("NullOrEmptyToBoolConverter")
            });
            // As with the card button, the command comes from the classroom and the empty binding
            // passes this card's student item as the parameter.
            removeButton.Bind(Button.CommandProperty, FromClassroom("RemoveRemoteCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            content.Children.Add(removeButton);

            return footer;
        }

        /// <summary>
        /// Each call returns a new Border, so the two footers never share a control. Only the
        /// bottom corners are rounded, by 20.
        /// </summary>
        private static Border CreateFooter()
        {
            var footer = new Border
            {
                Padding = new Thickness(10, 6, 10, 6),
                Background = FooterBackground,
                CornerRadius = new CornerRadius(0, 0, 20, 20)
            };
            // Both footers land in row 2 through this call, which is why they overlap in one cell.
            Grid.SetRow(footer, 2);
            return footer;
        }

        /// <summary>
        /// The binding walks up from the target to the nearest ItemsControl ancestor and reads
        /// DataContext plus the path from it. For example, FromClassroom("IsPairingMode") becomes
        /// the path "DataContext.IsPairingMode" on that ItemsControl. It can only resolve once the
        /// card sits under an ItemsControl.
        /// </summary>
        private static Binding FromClassroom(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

        /// <summary>
        /// Resolves a converter by key from the application's resources (App.axaml) at build time.
        /// The cast throws if the resource is missing or not an IValueConverter.
        /// </summary>
        private static IValueConverter Converter(string key) =>
            (IValueConverter)Application.Current!.FindResource(key)!;
    }
}
