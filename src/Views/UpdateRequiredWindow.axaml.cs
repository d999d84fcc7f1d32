using Agent.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Agent.Views;

public partial class UpdateRequiredWindow : Window
{
	private readonly string _downloadUrl;

	public UpdateRequiredWindow()
		: this(string.Empty, null)
	{
	}

	public UpdateRequiredWindow(string message, string? downloadUrl)
	{
		InitializeComponent();
		Classes.Add(AgentAppInfo.UiModeClass);
		_downloadUrl = downloadUrl ?? string.Empty;
		if (!string.IsNullOrWhiteSpace(message))
		{
			MessageText.Text = message.Trim();
		}

		// Without a URL the dialog can only return false, so Download starts disabled.
		DownloadButton.IsEnabled = !string.IsNullOrWhiteSpace(_downloadUrl);
	}

	private void Close_Click(object? sender, RoutedEventArgs e)
	{
		Close(false);
	}

	private void Download_Click(object? sender, RoutedEventArgs e)
	{
		Close(!string.IsNullOrWhiteSpace(_downloadUrl));
	}
}
