/*
 * Builds the Avalonia templates for the timeline drawer: one turns each bucket item into a compact
 * two-column button, the other shows an item's Title in a plain text block. Both bind by property
 * name against the data context they receive, so any item exposing those names works. Every
 * generated button sends its clicks to TimelineBucketButton_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Agent.Views
{
    public partial class MainWindow : Window
    {
        private IDataTemplate CreateTimelineBucketButtonTemplate()
        {
            // Both factory parameters are ignored and a new button is built each time the template
            // is applied; the item reaches the controls only through the data context.
            return new FuncDataTemplate<object>((_, _) => BuildTimelineDrawerBucketButton());
        }

        private Button BuildTimelineDrawerBucketButton()
        {
            var button = new Button
            {
                Classes = { "timeline-bucket-button", "compact" }
            };
            // Each BindClass adds or removes its style class as the bound boolean changes, so two
            // or more bucket-state classes can be on at once if two or more flags are true.
            button.BindClass("bucket-running", new Binding("IsRunning"), null);
            button.BindClass("bucket-active", new Binding("IsActive"), null);
            button.BindClass("bucket-inactive", new Binding("IsInactive"), null);
            button.BindClass("bucket-empty", new Binding("IsEmpty"), null);
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Click += TimelineBucketButton_Click;
            // The empty Binding sets Tag to the data context itself, so the click handler can get
            // the bucket item from the sender's Tag.
            button.Bind(Control.TagProperty, new Binding());

            // The star column fills the leftover width with the label and detail, and the auto
            // column is only as wide as the last-completion text.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10
            };
            button.Content = content;

            var detailBlock = new StackPanel { Spacing = 2 };
            var labelText = new TextBlock();
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontWeight = FontWeight.SemiBold;
            labelText.FontSize = 12;
            var detailText = new TextBlock();
            detailText.Classes.Add("muted-text");
            detailText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
            detailText.FontSize = 11;
            detailBlock.Children.Add(labelText);
            detailBlock.Children.Add(detailText);
            content.Children.Add(detailBlock);

            var lastBlock = new StackPanel();
            // This block goes in the auto column, so its right-aligned text sits at the button's
            // right edge.
            Grid.SetColumn(lastBlock, 1);
            lastBlock.Spacing = 2;
            lastBlock.VerticalAlignment = VerticalAlignment.Center;
            var lastTitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            lastTitle.Bind(TextBlock.TextProperty, new Binding("LastCompletionTitle"));
            lastTitle.FontWeight = FontWeight.SemiBold;
            lastTitle.FontSize = 12;
            var lastMeta = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            lastMeta.Classes.Add("muted-text");
            lastMeta.Bind(TextBlock.TextProperty, new Binding("LastCompletionMeta"));
            lastMeta.FontSize = 11;
            lastBlock.Children.Add(lastTitle);
            lastBlock.Children.Add(lastMeta);
            content.Children.Add(lastBlock);

            return button;
        }

        private static IDataTemplate CreateTitleTemplate()
        {
            // Each use builds a new TextBlock bound to the item's Title.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            });
        }
    }
}
