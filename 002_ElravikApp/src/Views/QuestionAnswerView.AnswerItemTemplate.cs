/*
 * Builds in code the card shown for one question in a list. The header holds a check or cross icon
 * and the question text; below it a row shows the correct answer and extra info. Every value comes
 * from bindings to the item's own DataContext, except the answer row's visibility, which comes
 * from the enclosing ItemsControl's DataContext. Each call builds a new, separate control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Elravik.App.Views
{
    public partial class QuestionAnswerView : UserControl
    {
        /// <summary>
        /// The lambda ignores item and scope. Bindings resolve against the DataContext the host
        /// gives the returned control, so this one static template serves every item.
        /// </summary>
        internal static readonly FuncDataTemplate<object> AnswerItemTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildAnswerItem());

        private static Control BuildAnswerItem()
        {
            var border = new Border
            {
                Padding = new Thickness(11, 9, 11, 9),
                Margin = new Thickness(0, 3, 0, 3)
            };
            // The card color comes from the item, as does the text color, while both icons stay
            // fixed white.
            border.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
            border.CornerRadius = new CornerRadius(12);

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            border.Child = root;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var correctIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.CheckCircle,
                Width = 15,
                Height = 15,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            Grid.SetColumn(correctIcon, 0);
            // Both icons sit in the Auto column 0. If IsCorrect and IsWrong are both false,
            // neither icon shows and the column shrinks to zero width. If both are true, the icons
            // overlap.
            correctIcon.Bind(Visual.IsVisibleProperty, new Binding("IsCorrect"));
            header.Children.Add(correctIcon);

            var wrongIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.CloseCircle,
                Width = 15,
                Height = 15,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            Grid.SetColumn(wrongIcon, 0);
            wrongIcon.Bind(Visual.IsVisibleProperty, new Binding("IsWrong"));
            header.Children.Add(wrongIcon);

            var questionText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(questionText, 1);
            questionText.Bind(TextBlock.TextProperty, new Binding("QuestionText"));
            questionText.Bind(TextBlock.ForegroundProperty, new Binding("TextForeground"));
            header.Children.Add(questionText);

            // With columns "*,Auto", infoText keeps its natural width on the right and answerText
            // gets whatever space remains.
            var answerRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(answerRow, 1);
            // Walks up to the nearest ItemsControl ancestor and reads ShowAnswers from its
            // DataContext. This makes it one flag for the whole list rather than a per-item value.
            // The binding resolves only once the card is attached under an ItemsControl.
            answerRow.Bind(Visual.IsVisibleProperty, new Binding("DataContext.ShowAnswers")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            root.Children.Add(answerRow);

            var answerText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Black,
                Opacity = 0.95,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(answerText, 0);
            // StringFormat adds a prefix to the bound value, so a CorrectAnswer of "B" shows as
            // "Cevap: B".
            answerText.Bind(TextBlock.TextProperty, new Binding("CorrectAnswer") { StringFormat = "Cevap: {0}" });
            answerText.Bind(TextBlock.ForegroundProperty, new Binding("TextForeground"));
            answerRow.Children.Add(answerText);

            var infoText = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.8,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(infoText, 1);
            infoText.Bind(TextBlock.TextProperty, new Binding("AnswerInfo"));
            infoText.Bind(TextBlock.ForegroundProperty, new Binding("TextForeground"));
            answerRow.Children.Add(infoText);

            // The Border is the root of the item's tree, so the host sets the DataContext on it
            // and every inner binding inherits it.
            return border;
        }
    }
}
