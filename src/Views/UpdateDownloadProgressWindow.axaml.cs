/*
 * Downloads and prepares an update inside a modal window and reports progress while it runs. It
 * then runs an optional caller hook, launches the prepared updater, closes with true and asks the
 * app to shut down. ShowAsync returns false without opening a window when the URL is blank. The
 * work starts from the Opened event, so it begins only once the dialog is shown. Any failure shows
 * the error message for 1.8 seconds and then closes with false.
 */
using System;
using Agent.Services;
using Avalonia;
using Avalonia.Controls;

namespace Agent.Views;

public partial class UpdateDownloadProgressWindow : Window
{
	private readonly string _downloadUrl;
	private readonly string? _expectedSha256;
	public Func<System.Threading.Tasks.Task>? PrepareForUpdate { get; set; }

	public UpdateDownloadProgressWindow()
		: this(string.Empty, null)
	{
	}

	public UpdateDownloadProgressWindow(string downloadUrl, string? expectedSha256)
	{
		_downloadUrl = downloadUrl;
		_expectedSha256 = expectedSha256;
		InitializeComponent();
		Classes.Add(AgentAppInfo.UiModeClass);
		Opened += UpdateDownloadProgressWindow_Opened;
	}

	public static async System.Threading.Tasks.Task<bool> ShowAsync(Window owner, string? downloadUrl, string? expectedSha256 = null, Func<System.Threading.Tasks.Task>? prepareForUpdate = null)
	{
		if (string.IsNullOrWhiteSpace(downloadUrl))
		{
			return false;
		}

		var window = new UpdateDownloadProgressWindow(downloadUrl, expectedSha256)
		{
			PrepareForUpdate = prepareForUpdate
		};
		return await window.ShowDialog<bool>(owner);
	}

	private async void UpdateDownloadProgressWindow_Opened(object? sender, EventArgs e)
	{
		try
		{
			// Starts below any real percent, so the first report with a known size always updates
			// the bar.
			var lastPercent = -1;
			var result = await AgentUpdateDownloader.DownloadAndPrepareAsync(
				_downloadUrl,
				progress =>
				{
					var (bytesDownloaded, totalBytes) = progress;
					// Without a positive total size, only the megabytes received are shown, and
					// the bar is left as it is.
					if (!totalBytes.HasValue || totalBytes.Value <= 0)
					{
						StatusText.Text = $"Downloading update... {bytesDownloaded / 1024d / 1024d:0.0} MB";
						return;
					}

					// Integer division truncates, so 512 of 1024 bytes gives 50. UI updates are
					// skipped until this whole-number percent changes.
					var percent = (int)(bytesDownloaded * 100 / totalBytes.Value);
					if (percent == lastPercent)
					{
						return;
					}

					lastPercent = percent;
					DownloadProgress.IsIndeterminate = false;
					DownloadProgress.Maximum = 100;
					DownloadProgress.Value = percent;
					StatusText.Text = $"Downloading update... {percent}% ({bytesDownloaded / 1024d / 1024d:0.0} of {totalBytes.Value / 1024d / 1024d:0.0} MB)";
				},
				_expectedSha256,
				AgentProductionMode.TargetVersion,
				AgentProductionMode.ApplicationSha256);

			StatusText.Text = "Starting the update...";
			if (PrepareForUpdate != null)
			{
				await PrepareForUpdate();
			}
			await AgentUpdateDownloader.LaunchPreparedUpdaterAsync(result);

			// The caller's ShowDialog completes with true once the installer runs.
			Close(true);
			((App?)Application.Current)?.RequestShutdown();
		}
		catch (Exception ex)
		{
			StatusText.Text = $"Download failed: {ex.Message}";
			await System.Threading.Tasks.Task.Delay(1800);
			Close(false);
		}
	}
}
