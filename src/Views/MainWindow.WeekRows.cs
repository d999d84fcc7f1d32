/*
 * Builds the weekly timeline's day row in code as three nested item templates: a day row lists its
 * HourColumns, each hour column lists its Buckets, and each bucket becomes a small styled button.
 * All bindings use relative paths, so each control reads from the data context it inherits as an
 * item, and the builders take no arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Agent.Models;

namespace Agent.Views;

public partial class MainWindow : Window
{
    // Row of the weekly timeline: day label and summary on the left, hour columns on the right.
    private Control BuildWeekDayRow()
    {
        var row = new Border();
        row.Classes.Add("week-day-row");

        // The fixed 96-pixel first column holds the labels, and the star column gives all
        // remaining width to the hour columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(96d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            },
            ColumnSpacing = 12d
        };
        row.Child = grid;

        var labels = new StackPanel
        {
            Spacing = 1d,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(labels);

        var dayText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12d,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        dayText.Bind(TextBlock.TextProperty, new Binding("DayLabel"));
        labels.Children.Add(dayText);

        var summaryText = new TextBlock
        {
            FontSize = 11d,
            TextWrapping = TextWrapping.Wrap
        };
        summaryText.Classes.Add("muted-text");
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
        labels.Children.Add(summaryText);

        var hourColumns = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<TimelineHourColumn>((_, _) => BuildTimelineHourColumn())
        };
        Grid.SetColumn(hourColumns, 1);
        hourColumns.Bind(ItemsControl.ItemsSourceProperty, new Binding("HourColumns"));
        grid.Children.Add(hourColumns);

        return row;
    }

    private Control BuildTimelineHourColumn()
    {
        var buckets = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1, Columns = 6 }),
            ItemTemplate = new FuncDataTemplate<TimelineBucketRow>((_, _) => BuildTimelineBucketButton())
        };
        buckets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Buckets"));
        // The hour column's tooltip comes from its own ToolTipText, separate from the tooltip on
        // each bucket.
        buckets.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        return buckets;
    }

    private Control BuildTimelineBucketButton()
    {
        var button = new Button();
        button.Classes.Add("hour-slot");
        button.Classes.Add("mini");
        // BindClass adds the style class only while the bound flag is true, and null! passes no
        // converter, so these four flags set the bucket's look.
        button.BindClass("bucket-running", new Binding("IsRunning"), null!);
        button.BindClass("bucket-active", new Binding("IsActive"), null!);
        button.BindClass("bucket-inactive", new Binding("IsInactive"), null!);
        button.BindClass("bucket-empty", new Binding("IsEmpty"), null!);
        // The handler opens the drawer on the clicked bucket's own day.
        button.AddHandler(Button.ClickEvent, TimelineBucketButton_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // A binding with no path sets Tag to the bucket item itself, so the click handler can read
        // the clicked bucket from the sender's Tag.
        button.Bind(Control.TagProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        return button;
    }
}
