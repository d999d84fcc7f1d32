/*
 * Builds, in code, the tile for one recent screenshot: a clickable button with a thumbnail area
 * above a caption row. Every displayed value comes from bindings against the tile's inherited data
 * context, so the same builder works for any item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Agent.Views
{
    public partial class MainWindow : Window
    {
        private enum TaskConfirmKind
        {
            None,
            Done,
            Delete,
            CompleteOtherThenStart,
        }

        /// <summary>
        /// Nothing here is set from a specific item, so the returned control can serve as a
        /// per-item template whose values arrive through DataContext.
        /// </summary>
        private Control BuildRecentScreenshotTile()
        {
            var tile = new Button();
            tile.Classes.Add("screenshot-tile");
            tile.Click += RecentScreenshotButton_Click;
            // An empty Binding binds to the DataContext itself, so Tag holds the item and
            // RecentScreenshotButton_Click can tell which screenshot was clicked.
            tile.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(tile, "View screenshot");

            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 6,
            };
            tile.Content = content;

            var thumb = new Border();
            thumb.Classes.Add("screenshot-thumb");
            content.Children.Add(thumb);

            // A Panel lays all its children over the same area, so the placeholder and the image
            // overlap, and the image, added later, draws on top.
            var thumbPanel = new Panel();
            thumb.Child = thumbPanel;

            var placeholder = new MaterialIcon
            {
                Kind = MaterialIconKind.ImageOutline,
                Width = 18,
                Height = 18,
            };
            placeholder.Classes.Add("soft-icon");
            // The "!" negates the bool, so the icon shows only while the item has no thumbnail.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
            thumbPanel.Children.Add(placeholder);

            var image = new Image
            {
                Stretch = Stretch.UniformToFill,
            };
            image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            thumbPanel.Children.Add(image);

            var caption = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            // Row 1 places the caption under the thumbnail, which stays in the default row 0.
            Grid.SetRow(caption, 1);
            content.Children.Add(caption);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            caption.Children.Add(nameText);

            var timeText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            timeText.Classes.Add("muted-text");
            timeText.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            caption.Children.Add(timeText);

            return tile;
        }
    }
}
