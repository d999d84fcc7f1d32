using Agent.Models;
using Agent.Services;
using Agent.ViewModels;

namespace Agent.Tests;

public sealed class SignInTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private static readonly Guid Bravo = Guid.Parse("11111111-0000-0000-0000-000000000002");

    [Fact]
    public async Task SignInIsSavedAcrossARestartAndSignOutClearsTheAccount()
    {
        using var harness = new CoordinatorHarness();
        var viewModel = new MainWindowViewModel(harness.Coordinator, "Agent");
        await viewModel.InitializeCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsSignedIn);

        await viewModel.ApplySettingsAsync(await server.SignInAsync("ben@example.com", "secret2", Bravo));

        Assert.Equal("ben@example.com", viewModel.AccountButtonText);
        Assert.Equal("Ben", viewModel.AccountFirstName);
        Assert.Equal(["Bravo internal"], harness.Last!.Projects.Select(p => p.Name));
        using (var restarted = new CoordinatorHarness(harness.DataDirectory))
        {
            await restarted.Coordinator.InitializeAsync();
            Assert.True(restarted.Coordinator.IsSignedIn);
            Assert.Equal("Connected", restarted.Last!.ConnectionStatus);
            Assert.Equal(["Bravo internal"], restarted.Last.Projects.Select(p => p.Name));
        }

        await viewModel.SignOutAsync();

        Assert.False(viewModel.IsSignedIn);
        Assert.Equal("Sign in", viewModel.AccountButtonText);
        Assert.Empty(harness.Last!.Projects);
        var saved = harness.SettingsStore.Load()!;
        Assert.Equal(server.BaseUrl, saved.ApiBaseUrl);
        Assert.Null(saved.AgentEmail);
        Assert.Null(saved.AgentPassword);
        Assert.Null(saved.Token);
        Assert.Equal(Guid.Empty, saved.EmployeeId);

        await viewModel.ApplySettingsAsync(await server.SignInAsync("ana@example.com", "secret1"));
        Assert.Equal("Idle", harness.Last!.StatusText);
        await viewModel.SignOutAsync();
        Assert.False(harness.Last!.ScreenshotsEnabled);
    }

    [Theory]
    [InlineData(" INVALID_Credentials ", "ignored", 401, "Incorrect email or password.")]
    [InlineData("organization_access_denied", null, 403, "Your account has no access to this organization.")]
    [InlineData("rate_limited", "  Slow down.  ", 429, "Slow down.")]
    [InlineData(null, null, 400, "The sign-in request was not accepted. Check your email and password.")]
    [InlineData(null, " ", 401, "Incorrect email or password.")]
    [InlineData(null, null, 403, "Your account is not allowed to use the agent.")]
    [InlineData(null, null, 429, "Too many sign-in attempts. Wait a minute and try again.")]
    [InlineData(null, null, 503, "The server is having trouble. Try again in a few minutes.")]
    [InlineData(null, null, 404, "Sign-in failed (HTTP 404).")]
    public void LoginRefusalsBecomeUserMessages(string? code, string? detail, int status, string expected)
    {
        Assert.Equal(expected, AgentLoginErrors.ToUserMessage(code, detail, status));
    }

    [Theory]
    [InlineData("password", "a@b.c", "pw", null, true, true, true)]
    [InlineData("PASSWORD", "a@b.c", "pw", null, true, true, true)]
    [InlineData("password", "a@b.c", "  ", "key", true, true, false)]
    [InlineData("password", "a@b.c", "pw", null, false, true, false)]
    [InlineData("password", "a@b.c", "pw", null, true, false, false)]
    [InlineData(null, null, null, "key", true, true, true)]
    [InlineData("apikey", "a@b.c", "pw", null, true, true, false)]
    [InlineData("apikey", null, null, "key", false, true, false)]
    [InlineData("apikey", null, null, "key", true, false, false)]
    public async Task SignedInNeedsTheCredentialsOfItsModeAndBothIds(
        string? authMode, string? email, string? password, string? apiKey, bool hasOrganization, bool hasEmployee, bool expected)
    {
        using var harness = new CoordinatorHarness();
        harness.SettingsStore.Save(new AgentSettings
        {
            ApiBaseUrl = server.BaseUrl,
            AuthMode = authMode,
            AgentEmail = email,
            AgentPassword = password,
            ApiKey = apiKey,
            OrganizationId = hasOrganization ? Guid.NewGuid() : Guid.Empty,
            EmployeeId = hasEmployee ? Guid.NewGuid() : Guid.Empty
        });

        await harness.Coordinator.InitializeAsync();

        Assert.Equal(expected, harness.Coordinator.IsSignedIn);
        Assert.Equal(expected ? email ?? string.Empty : string.Empty, harness.Coordinator.SignedInEmail);
    }

    [Theory]
    [InlineData(-1, "secret2", true)]
    [InlineData(60, "secret2", true)]
    [InlineData(-1, "wrong", false)]
    public async Task AnExpiredOrRefusedTokenIsRenewedWithTheSavedPasswordForTheSavedOrganisation(
        int expiresInMinutes, string savedPassword, bool renewed)
    {
        using var harness = new CoordinatorHarness();
        var settings = await server.SignInAsync("ben@example.com", "secret2", Bravo);
        settings.Token = "not-a-token";
        settings.TokenExpiresAt = DateTime.UtcNow.AddMinutes(expiresInMinutes);
        settings.AgentPassword = savedPassword;
        harness.SettingsStore.Save(settings);

        await harness.Coordinator.InitializeAsync();

        var saved = harness.SettingsStore.Load()!;
        Assert.Equal(renewed, saved.Token != "not-a-token");
        Assert.Equal(renewed ? "Connected" : "Disconnected", harness.Last!.ConnectionStatus);
        Assert.Equal(renewed ? ["Bravo internal"] : [], harness.Last.Projects.Select(p => p.Name));
        if (renewed)
        {
            Assert.True(saved.TokenExpiresAt > DateTime.UtcNow.AddMinutes(30));
        }
    }
}
