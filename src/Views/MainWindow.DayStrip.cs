/*
 * Builds parts of the day strip in code: an hour cell whose bordered grid lists its data context's
 * Buckets side by side, each drawn by BuildTimelineBucketCell.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Agent.Models;

namespace Agent.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private static Control BuildCapitalizedText()
        {
            var text = new TextBlock();
            // A Binding with no path binds to the data context itself, so the text shows that
            // object passed through CapitalizeConverter.
            text.Bind(TextBlock.TextProperty, new Binding { Converter = CapitalizeConverter.Instance });
            return text;
        }

        private static Panel BuildHorizontalPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        private Control BuildHourCell()
        {
            var grid = new Grid();

            var border = new Border();
            border.Classes.Add("hour-cell");
            grid.Children.Add(border);

            var buckets = new ItemsControl();
            // Buckets is read from the cell's data context, and the "hour-cell" class lets styles
            // target the border.
            buckets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Buckets"));
            buckets.ItemsPanel = new FuncTemplate<Panel>(BuildHorizontalPanel);
            buckets.ItemTemplate = new FuncDataTemplate<TimelineBucketRow>((row, scope) => BuildTimelineBucketCell());
            border.Child = buckets;

            return grid;
        }
    }
}
