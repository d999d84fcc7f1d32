using Agent.Models;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Agent.ViewModels;

/// <summary>
/// One recent screenshot tile: its thumbnail, name and how long ago it was taken.
/// </summary>
public partial class RecentScreenshotItem : ViewModelBase
{
    [ObservableProperty]
    private string _timeText = string.Empty;

    private RecentScreenshotItem(Guid id, DateTime capturedAtUtc, string name, Bitmap? thumbnail)
    {
        Id = id;
        CapturedAtUtc = capturedAtUtc;
        Name = name;
        Thumbnail = thumbnail;
        RefreshTimeText();
    }

    public Guid Id { get; }

    public DateTime CapturedAtUtc { get; }

    public string Name { get; }

    public Bitmap? Thumbnail { get; }

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>
    /// An item without an id is rejected; a thumbnail that can't be decoded leaves the placeholder.
    /// </summary>
    public static RecentScreenshotItem? TryCreate(RecentScreenshot screenshot)
    {
        if (screenshot.Id == Guid.Empty)
        {
            return null;
        }

        Bitmap? thumbnail = null;
        if (screenshot.Thumbnail is { Length: > 0 } bytes)
        {
            try
            {
                thumbnail = new Bitmap(new MemoryStream(bytes));
            }
            catch (Exception)
            {
                thumbnail = null;
            }
        }

        var name = string.IsNullOrWhiteSpace(screenshot.Name) ? "Screenshot" : screenshot.Name.Trim();
        return new RecentScreenshotItem(screenshot.Id, screenshot.CapturedAtUtc, name, thumbnail);
    }

    public void RefreshTimeText()
    {
        var age = DateTime.UtcNow - CapturedAtUtc;
        TimeText = age < TimeSpan.FromMinutes(1) ? "just now"
            : age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes} min ago"
            : CapturedAtUtc.ToLocalTime().ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }
}
