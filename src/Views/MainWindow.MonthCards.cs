/*
 * Builds in code a clickable card for one day of a month timeline, with every piece of content
 * bound by path to properties of whatever object becomes the button's DataContext. The button
 * holds a Border card whose grid puts a date and summary on the left and a status pill with a
 * duration on the right. Style classes on the card and the pill switch on and off from boolean
 * properties of that same object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Agent.Views;

public partial class MainWindow : Window
{
    private Button BuildTimelineMonthDayButton()
    {
        var button = new Button();
        button.Classes.Add("timeline-day-summary-button");
        button.Margin = new Thickness(0, 0, 0, 8);
        button.AddHandler(Button.ClickEvent, TimelineMonthDayButton_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // A Binding with no path binds Tag to the DataContext itself, so the button carries its
        // day item in Tag.
        button.Bind(Control.TagProperty, new Binding());

        var card = new Border();
        button.Content = card;
        card.Classes.Add("timeline-month-simple-card");
        // Each class is present only while its bound value is true, and the three are independent,
        // so more than one can apply if several flags are true together.
        card.BindClass("bucket-running", new Binding("IsRunning"), null);
        card.BindClass("bucket-inactive", new Binding("IsInactive"), null);
        card.BindClass("bucket-active", new Binding("IsActive"), null);

        // The star column gives the text panel the remaining width, and the Auto column sizes to
        // the status panel.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        var textPanel = new StackPanel
        {
            Spacing = 2
        };
        grid.Children.Add(textPanel);

        var dateText = new TextBlock();
        textPanel.Children.Add(dateText);
        dateText.Bind(TextBlock.TextProperty, new Binding("DateLabel"));
        dateText.FontWeight = FontWeight.SemiBold;

        var summaryText = new TextBlock();
        textPanel.Children.Add(summaryText);
        summaryText.Classes.Add("muted-text");
        summaryText.FontSize = 12;
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryText"));

        var statusPanel = new StackPanel();
        grid.Children.Add(statusPanel);
        Grid.SetColumn(statusPanel, 1);
        statusPanel.Spacing = 4;
        statusPanel.HorizontalAlignment = HorizontalAlignment.Right;
        statusPanel.VerticalAlignment = VerticalAlignment.Center;

        var statusPill = new Border();
        statusPanel.Children.Add(statusPill);
        statusPill.Classes.Add("status-pill");
        // When neither IsActive nor IsInactive is true, the pill keeps only its base status-pill
        // style.
        statusPill.BindClass("success", new Binding("IsActive"), null);
        statusPill.BindClass("warning", new Binding("IsInactive"), null);

        var statusText = new TextBlock();
        statusPill.Child = statusText;
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        statusText.FontSize = 11;

        var durationText = new TextBlock();
        statusPanel.Children.Add(durationText);
        durationText.HorizontalAlignment = HorizontalAlignment.Right;
        durationText.FontWeight = FontWeight.SemiBold;
        durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));

        // Bindings stay unresolved until a DataContext reaches the returned button.
        return button;
    }
}
