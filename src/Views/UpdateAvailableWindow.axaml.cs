/*
 * Shows an update notice and closes as a dialog with a bool result: true only when Download is
 * pressed and a non-blank download URL was supplied, false from Later.
 */
using Agent.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Agent.Views;

public partial class UpdateAvailableWindow : Window
{
	private readonly string _downloadUrl;

	public UpdateAvailableWindow()
		: this(string.Empty, null)
	{
	}

	public UpdateAvailableWindow(string message, string? downloadUrl)
	{
		InitializeComponent();
		Classes.Add(AgentAppInfo.UiModeClass);
		_downloadUrl = downloadUrl ?? string.Empty;
		MessageText.Text = string.IsNullOrWhiteSpace(message) ? "A newer version of the agent is available. Please update when convenient." : message.Trim();
		DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_downloadUrl);
	}

	private void Later_Click(object? sender, RoutedEventArgs e)
	{
		Close(false);
	}

	private void Download_Click(object? sender, RoutedEventArgs e)
	{
		// The URL is checked again here, so a Download click without a URL still reports false.
		Close(!string.IsNullOrWhiteSpace(_downloadUrl));
	}
}
