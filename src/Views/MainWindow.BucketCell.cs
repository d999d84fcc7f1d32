/*
 * Builds the clickable cell that shows one timeline bucket and routes its clicks to the view
 * model. BuildTimelineBucketCell makes a button holding a four-row grid: label, a bar inside a
 * track, duration and status. Each part binds to a property of the bucket row in the data context,
 * and the row's status flags switch style classes on the bar and status text. A click first
 * resolves its sender to a button, then marks that button selected and passes its bucket row to
 * the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Agent.Views;

public partial class MainWindow : Window
{
        private Control BuildTimelineBucketCell()
        {
            var bucketButton = new Button();
            bucketButton.Classes.Add("slot-cell");
            // Listening on both direct and bubbled routes lets a click raised inside the content
            // still reach this handler, so the sender may be a nested control that NormalizeSender
            // maps back to a button.
            bucketButton.AddHandler(
                Button.ClickEvent,
                TimelineBucketButton_Click,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // An empty binding path puts the whole data context, the bucket row, into Tag, where
            // the click handler reads it.
            bucketButton.Bind(Control.TagProperty, new Binding());
            bucketButton.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

            var bucketGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                RowSpacing = 4
            };
            bucketButton.Content = bucketGrid;

            var labelText = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            labelText.Classes.Add("muted-text");
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            bucketGrid.Children.Add(labelText);

            var trackBorder = new Border();
            Grid.SetRow(trackBorder, 1);
            trackBorder.Classes.Add("slot-track");
            var barBorder = new Border();
            barBorder.Classes.Add("slot-bar");
            // Each BindClass adds its class while the bound flag is true and removes it when
            // false, so a row that sets several flags gets several classes at once.
            barBorder.BindClass("bucket-running", new Binding("IsRunning"), null);
            barBorder.BindClass("bucket-active", new Binding("IsActive"), null);
            barBorder.BindClass("bucket-inactive", new Binding("IsInactive"), null);
            barBorder.BindClass("bucket-break", new Binding("IsBreak"), null);
            barBorder.BindClass("bucket-stopped", new Binding("IsStopped"), null);
            // The bar's height follows the row's BarHeight, which sizes the bar inside the fixed
            // track border.
            barBorder.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
            trackBorder.Child = barBorder;
            bucketGrid.Children.Add(trackBorder);

            var durationText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(durationText, 2);
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
            bucketGrid.Children.Add(durationText);

            var statusText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(statusText, 3);
            statusText.Classes.Add("slot-status");
            // The status text has no bucket-stopped class, so stopped rows style only the bar.
            statusText.BindClass("bucket-active", new Binding("IsActive"), null);
            statusText.BindClass("bucket-running", new Binding("IsRunning"), null);
            statusText.BindClass("bucket-inactive", new Binding("IsInactive"), null);
            statusText.BindClass("bucket-break", new Binding("IsBreak"), null);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            bucketGrid.Children.Add(statusText);

            return bucketButton;
        }

        private void TimelineBucketButton_Click(object? sender, RoutedEventArgs eventArguments)
        {
            var resolvedSender = NormalizeSender(sender);
            // The button's Tag holds its bucket row; the view model opens the drawer on it.
            if (resolvedSender is Button { Tag: Agent.Models.TimelineBucketRow bucket } timelineBucketButton)
            {
                SetSelectedTimelineBucketControl(timelineBucketButton);
                _viewModel.SelectTimelineBucket(bucket);
            }

            // The click is marked handled so it never bubbles past the slot.
            eventArguments.Handled = true;
        }

        /// <summary>
        /// A click raised by content inside a button resolves to the button itself.
        /// </summary>
        private static object? NormalizeSender(object? sender)
        {
            // A click reported by a TextBlock in the grid climbs to its enclosing Button. If no
            // Button ancestor exists, the original sender is returned. Buttons and non-control
            // senders pass through unchanged.
            return sender is Control control and not Button
                ? control.FindAncestorOfType<Button>() ?? sender
                : sender;
        }
}
