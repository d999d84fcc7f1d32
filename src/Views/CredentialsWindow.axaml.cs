using Agent.Models;
using System.Text.Json;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Agent.Views;

public partial class CredentialsWindow : Window
{
    private const string BuiltInApiBaseUrl = "https://api.brivoza.example";
    /// <summary>
    /// Resolved once per process. A configured address, trimmed, wins over the built-in one.
    /// </summary>
    private static readonly string DefaultApiBaseUrl = ResolveDefaultApiBaseUrl();

    private readonly string _themePreference;
    private readonly List<OrganizationOption> _organizationOptions = [];
    private bool _isSubmitting;
    private string? _prefilledEmail;

    public AgentSettings? Settings { get; private set; }

    public CredentialsWindow()
    {
        InitializeComponent();
        _themePreference = "system";
        Classes.Add(Agent.Services.AgentAppInfo.UiModeClass);
        Title = Agent.Services.AppBranding.CredentialsTitle;
        AppTitleTextControl.Text = Agent.Services.AppBranding.AgentTitle;
        ContinueButtonControl.IsDefault = true;
        KeyDown += CredentialsWindow_KeyDown;
        EmailBoxControl.TextChanged += EmailBox_TextChanged;
        // Typing goes to the first empty box as soon as the window opens.
        Opened += (_, _) => (string.IsNullOrEmpty(EmailBoxControl.Text) ? EmailBoxControl : PasswordBoxControl).Focus();
    }

    /// <summary>
    /// Runs after the parameterless constructor. Remembering the prefilled email lets a later email
    /// change clear the stored password.
    /// </summary>
    public CredentialsWindow(AgentSettings? existingSettings) : this()
    {
        _prefilledEmail = existingSettings?.AgentEmail;
        EmailBoxControl.Text = existingSettings?.AgentEmail ?? string.Empty;
        PasswordBoxControl.Text = existingSettings?.AgentPassword ?? string.Empty;
        _themePreference = AgentSettings.NormalizeThemePreference(existingSettings?.ThemePreference);
    }

    private TextBlock AppTitleTextControl =>
        this.FindControl<TextBlock>("AppTitleText")
            ?? throw new InvalidOperationException("AppTitleText control was not found.");

    private Button ContinueButtonControl =>
        this.FindControl<Button>("ContinueButton")
            ?? throw new InvalidOperationException("ContinueButton control was not found.");

    private TextBlock BusyTextControl =>
        this.FindControl<TextBlock>("BusyText")
            ?? throw new InvalidOperationException("BusyText control was not found.");

    private TextBlock MessageTextControl =>
        this.FindControl<TextBlock>("MessageText")
            ?? throw new InvalidOperationException("MessageText control was not found.");

    private TextBox EmailBoxControl =>
        this.FindControl<TextBox>("EmailBox")
            ?? throw new InvalidOperationException("EmailBox control was not found.");

    private TextBox PasswordBoxControl =>
        this.FindControl<TextBox>("PasswordBox")
            ?? throw new InvalidOperationException("PasswordBox control was not found.");

    private Button ShowPasswordButtonControl =>
        this.FindControl<Button>("ShowPasswordButton")
            ?? throw new InvalidOperationException("ShowPasswordButton control was not found.");

    private MaterialIcon ShowPasswordIconControl =>
        this.FindControl<MaterialIcon>("ShowPasswordIcon")
            ?? throw new InvalidOperationException("ShowPasswordIcon control was not found.");

    public bool IsPasswordRevealed { get; private set; }

    private StackPanel OrganizationPanelControl =>
        this.FindControl<StackPanel>("OrganizationPanel")
            ?? throw new InvalidOperationException("OrganizationPanel control was not found.");

    private ComboBox OrganizationBoxControl =>
        this.FindControl<ComboBox>("OrganizationBox")
            ?? throw new InvalidOperationException("OrganizationBox control was not found.");

    private async void Continue_Click(object? sender, RoutedEventArgs e)
    {
        // Enter (the button is default) and a click can both fire while a request is awaited. This
        // flag lets only one run at a time.
        if (_isSubmitting)
        {
            return;
        }

        _isSubmitting = true;
        ContinueButtonControl.IsEnabled = false;
        BusyTextControl.IsVisible = true;
        MessageTextControl.IsVisible = false;

        try
        {
            await ContinueWithPasswordAsync();
        }
        finally
        {
            // Runs whether the attempt succeeded, failed or returned early, so the form never
            // stays disabled.
            _isSubmitting = false;
            ContinueButtonControl.IsEnabled = true;
            BusyTextControl.IsVisible = false;
        }
    }

    private async Task ContinueWithPasswordAsync()
    {
        var apiBaseUrl = AgentSettings.NormalizeApiBaseUrl(DefaultApiBaseUrl);

        var email = (EmailBoxControl.Text ?? string.Empty).Trim();
        // Not trimmed, so spaces are part of the password, though an all-whitespace one is
        // rejected.
        var password = PasswordBoxControl.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Please enter email and password.");
            return;
        }

        Guid? organizationId = null;
        // The panel is visible only after the server asked for a selection, so only then is one
        // required.
        if (OrganizationPanelControl.IsVisible)
        {
            if (OrganizationBoxControl.SelectedItem is not OrganizationOption organization)
            {
                ShowError("Please select an organization.");
                return;
            }

            organizationId = organization.Id;
        }

        try
        {
            var response = await LoginWithPasswordAsync(apiBaseUrl, email, password, organizationId);
            if (response is null)
            {
                ShowError("Failed to authenticate.");
                return;
            }

            // Second round of the same flow: the user picks an organization, then Continue resends
            // email and password together with organizationId.
            if (response.RequiresOrganizationSelection)
            {
                // A missing list still shows the panel, just empty, so the next Continue stops at
                // "Please select an organization."
                PopulateOrganizationSelector(response.Organizations ?? []);
                ShowInfo("Select an organization and click Continue.");
                return;
            }

            if (string.IsNullOrWhiteSpace(response.Token))
            {
                ShowError("Authentication failed. Token was not returned.");
                return;
            }

            // Settings stays null unless a token was returned. Close(true) tells the owner to read
            // it.
            Settings = new AgentSettings
            {
                ApiBaseUrl = apiBaseUrl,
                AuthMode = "password",
                AgentEmail = email,
                AgentPassword = password,
                Token = response.Token,
                TokenExpiresAt = response.ExpiresAt,
                OrganizationId = response.OrganizationId,
                EmployeeId = response.EmployeeId,
                EmployeeName = response.EmployeeName,
                ThemePreference = _themePreference
            };

            Close(true);
        }
        catch (LoginFailedException ex)
        {
            ShowError(ex.Message);
        }
        catch (HttpRequestException ex)
        {
            ShowError(BuildFriendlyHttpError(ex));
        }
        catch (Exception ex)
        {
            ShowError($"Failed to authenticate: {ex.Message}");
        }
    }

    private void PopulateOrganizationSelector(List<OrganizationOption> organizations)
    {
        _organizationOptions.Clear();
        // Sorted by the text the ComboBox shows, case-insensitively, and the first entry is
        // preselected.
        _organizationOptions.AddRange(organizations.OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase));
        OrganizationBoxControl.ItemsSource = _organizationOptions;
        OrganizationBoxControl.SelectedIndex = _organizationOptions.Count > 0 ? 0 : -1;
        OrganizationPanelControl.IsVisible = true;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void ShowPassword_Click(object? sender, RoutedEventArgs e)
    {
        SetPasswordRevealed(!IsPasswordRevealed);
        PasswordBoxControl.Focus();
        // Focus returns to the box with the caret at the end so typing continues after the toggle.
        PasswordBoxControl.CaretIndex = (PasswordBoxControl.Text ?? string.Empty).Length;
    }

    public void SetPasswordRevealed(bool revealed)
    {
        IsPasswordRevealed = revealed;
        // '\0' turns masking off. RevealPassword is set as well, and both are reset when hiding.
        PasswordBoxControl.PasswordChar = revealed ? '\0' : '*';
        PasswordBoxControl.RevealPassword = revealed;
        ShowPasswordIconControl.Kind = revealed
            ? MaterialIconKind.EyeOffOutline
            : MaterialIconKind.EyeOutline;

        var tooltip = revealed ? "Hide password" : "Show password";
        ToolTip.SetTip(ShowPasswordButtonControl, tooltip);
        // The accessible name follows the tooltip so screen readers announce the current action.
        AutomationProperties.SetName(ShowPasswordButtonControl, tooltip);
    }

    public string PasswordText => PasswordBoxControl.Text ?? string.Empty;

    public char PasswordMaskChar => PasswordBoxControl.PasswordChar;

    private void ForgotPassword_Click(object? sender, RoutedEventArgs e)
    {
        var url = BuildForgotPasswordUrl();

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Agent.Services.AgentLog.Error("Failed opening the password reset page.", ex);
            ShowError($"Could not open your browser. Visit {url} to reset your password.");
        }
    }

    private static string BuildForgotPasswordUrl()
    {
        if (!Uri.TryCreate(AgentSettings.NormalizeApiBaseUrl(DefaultApiBaseUrl), UriKind.Absolute, out var apiUri))
        {
            // Used only when the resolved API base is not an absolute URI.
            return "https://brivoza.example/Account/ForgotPassword";
        }

        var builder = new UriBuilder(apiUri)
        {
            Path = "/Account/ForgotPassword",
            Query = string.Empty,
            Fragment = string.Empty
        };

        // The reset form lives on the web app rather than the API host, so map
        // api.* hosts onto their web counterpart.
        if (builder.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
        {
            builder.Host = builder.Host[4..];
        }

        return builder.Uri.ToString();
    }

    private void CredentialsWindow_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            // Escape behaves like Cancel.
            Close(false);
        }
    }

    private static async Task<PasswordLoginResponse?> LoginWithPasswordAsync(
        string apiBaseUrl,
        string email,
        string password,
        Guid? organizationId)
    {
        var normalizedApiBase = AgentSettings.NormalizeApiBaseUrl(apiBaseUrl);
        using var client = new HttpClient
        {
            BaseAddress = new Uri($"{normalizedApiBase.TrimEnd('/')}/")
        };

        // Property names serialize as written ("email", "password", "organizationId").
        // organizationId is sent as null until an organization has been chosen.
        var body = new
        {
            email,
            password,
            organizationId
        };

        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("api/auth/agent-login", content);
        if (!response.IsSuccessStatusCode)
        {
            string? errorCode = null;
            string? detail = null;

            try
            {
                var text = await response.Content.ReadAsStringAsync();
                using var document = JsonDocument.Parse(text);
                // Only string-valued "code" and "error" members are read, matched
                // case-insensitively. A non-object root makes EnumerateObject throw, which lands
                // in the catch below.
                foreach (var prop in document.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    if (prop.Name.Equals("code", StringComparison.OrdinalIgnoreCase))
                    {
                        errorCode = prop.Value.GetString();
                    }
                    else if (prop.Name.Equals("error", StringComparison.OrdinalIgnoreCase))
                    {
                        detail = prop.Value.GetString();
                    }
                }
            }
            catch
            {
                // Body is not valid JSON (e.g. proxy or upstream outage) — fall back to status-based copy.
            }

            // With neither field found, both arguments stay null and the message depends on the
            // status code alone.
            throw new LoginFailedException(Agent.Services.AgentLoginErrors.ToUserMessage(errorCode, detail, (int)response.StatusCode));
        }

        await using var stream = await response.Content.ReadAsStreamAsync();
        // Case-insensitive matching accepts both camelCase and PascalCase members. A literal
        // "null" body yields null, which the caller reports as "Failed to authenticate."
        var payload = await JsonSerializer.DeserializeAsync<PasswordLoginResponse>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        return payload;
    }

    private void EmailBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Sign in as a different account: clear the prefilled password and hide stale org selection UI.
        if (_prefilledEmail is not null &&
            !string.Equals((EmailBoxControl.Text ?? string.Empty).Trim(), _prefilledEmail.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _prefilledEmail = null;
            PasswordBoxControl.Text = string.Empty;
        }

        // Any email edit discards the organization list, since it belonged to the account last
        // submitted.
        if (!OrganizationPanelControl.IsVisible)
        {
            return;
        }

        _organizationOptions.Clear();
        OrganizationBoxControl.ItemsSource = null;
        OrganizationBoxControl.SelectedIndex = -1;
        OrganizationPanelControl.IsVisible = false;
        MessageTextControl.IsVisible = false;
    }

    private void ShowError(string message)
    {
        MessageTextControl.Text = message;
        // A literal colour is used when the theme resource is missing.
        MessageTextControl.Foreground = GetThemeBrush("Roh.Brush.Error", "#B93838");
        MessageTextControl.IsVisible = true;
    }

    private void ShowInfo(string message)
    {
        MessageTextControl.Text = message;
        MessageTextControl.Foreground = GetThemeBrush("Roh.Brush.Primary", "#4F46E5");
        MessageTextControl.IsVisible = true;
    }

    private static string ResolveDefaultApiBaseUrl()
    {
        var configured = Agent.Services.AgentRuntimeIdentity.ConfiguredApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return BuiltInApiBaseUrl;
    }

    private static string BuildFriendlyHttpError(HttpRequestException ex)
    {
        // No status code means no HTTP response arrived, so the failure was connecting, not the
        // server refusing.
        if (!ex.StatusCode.HasValue)
        {
            return "Could not connect to BrivoZa. Check your internet connection and try again.";
        }

        return Agent.Services.AgentLoginErrors.ToUserMessage(null, null, (int)ex.StatusCode.Value);
    }

    private sealed class LoginFailedException : Exception
    {
        public LoginFailedException(string message) : base(message)
        {
        }
    }

    private static IBrush GetThemeBrush(string key, string fallback)
    {
        if (Application.Current?.TryFindResource(key, out var resource) == true && resource is IBrush brush)
        {
            return brush;
        }

        return Brush.Parse(fallback);
    }

    /// <summary>
    /// ExpiresAt and the Guid fields are non-nullable, so members missing from the response come
    /// through as their default values.
    /// </summary>
    private sealed record PasswordLoginResponse(
        bool RequiresOrganizationSelection,
        string? Token,
        DateTime ExpiresAt,
        Guid EmployeeId,
        Guid OrganizationId,
        List<OrganizationOption> Organizations,
        string? EmployeeName = null);

    private sealed record OrganizationOption(
        Guid Id,
        string Name,
        string? Slug)
    {
        /// <summary>
        /// The slug tells apart organizations with the same name. ToString returns this because the
        /// ComboBox shows items via ToString.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Slug) ? Name : $"{Name} ({Slug})";

        public override string ToString() => DisplayName;
    }
}
