#pragma warning disable 1591

namespace Elravik.App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ReportsView : global::Avalonia.Controls.UserControl
    {
        private static class StatusBadgeTemplate
        {
            public static object Build(global::System.IServiceProvider serviceProvider)
            {
                global::Avalonia.Controls.Border badge = new global::Avalonia.Controls.Border();
                // Bindings without a source resolve against the DataContext, so background, text
                // and foreground all follow the bound item.
                badge.Bind(global::Avalonia.Controls.Border.BackgroundProperty, new Binding("DurumBg"));
                // The radius exceeds half of any realistic badge height, so both ends render as
                // full semicircles whatever the label length or font size.
                badge.CornerRadius = new CornerRadius(999, 999, 999, 999);
                // Wider side padding keeps the text clear of the rounded ends.
                badge.Padding = new Thickness(10, 3, 10, 3);
                badge.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                badge.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

                global::Avalonia.Controls.TextBlock label = new global::Avalonia.Controls.TextBlock();
                badge.Child = label;
                label.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new Binding("CevapDurumu"));
                label.FontSize = 11;
                label.FontWeight = global::Avalonia.Media.FontWeight.Bold;
                label.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new Binding("DurumColor"));

                return badge;
            }
        }
    }
}
