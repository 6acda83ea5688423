/*
 * Builds, in code, a rounded pill-shaped badge whose background, text and text colour all come
 * from bindings on the current data context.
 */
namespace Elravik.App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ReportsView : UserControl
    {
        private static class StatusBadgeTemplate
        {
            /// <summary>
            /// The service provider is never read; each call returns a new Border and TextBlock, so
            /// every templated item gets its own controls.
            /// </summary>
            public static Control Build(IServiceProvider serviceProvider)
            {
                Border badge = new Border();
                badge.Bind(Border.BackgroundProperty, new Binding("DurumBg"));
                // A radius of 999 is far larger than the badge height, so the ends draw fully
                // round.
                badge.CornerRadius = new CornerRadius(999, 999, 999, 999);
                badge.Padding = new Thickness(10, 3, 10, 3);
                badge.HorizontalAlignment = HorizontalAlignment.Left;
                badge.VerticalAlignment = VerticalAlignment.Center;

                TextBlock label = new TextBlock();
                badge.Child = label;
                // The label inherits the badge's data context, so CevapDurumu, DurumColor and
                // DurumBg must all resolve on the same item.
                label.Bind(TextBlock.TextProperty, new Binding("CevapDurumu"));
                label.FontSize = 11;
                label.FontWeight = FontWeight.Bold;
                label.Bind(TextBlock.ForegroundProperty, new Binding("DurumColor"));

                return badge;
            }
        }
    }
}
