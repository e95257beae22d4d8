using FunctionsApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_MAIN.Models.ApiClient;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS.Tests;

/// <summary>
/// The backend and chat stand-in, started in-process on a free port.
/// </summary>
public sealed class FunctionsApiFixture : IDisposable
{
    public FunctionsApiStub Stub { get; } = new();

    public FunctionsApiFixture() => Stub.Start();

    public SodaPlusApiClient Client(string? baseUrl = null) => new(new HttpClient(),
        new ConfigurationBuilder()
            .AddInMemoryCollection([KeyValuePair.Create("AzureFunctions:BaseUrl", (string?)(baseUrl ?? Stub.BaseUrl))])
            .Build(),
        NullLogger<SodaPlusApiClient>.Instance);

    /// <summary>
    /// The login job: registers a new user, logs in, saves that login and has the parts reread it.
    /// </summary>
    public async Task<(string Email, UserLoginResponse Login)> SignInAsync()
    {
        var client = Client();
        var email = $"{Guid.NewGuid():N}@example.test";
        await client.RegisterAsync(email, "Ada");
        var login = await client.LoginAsync(email);
        await UserSessionService.SaveSessionAsync(login);
        UserSessionManager.RefreshSession();
        return (email, login);
    }

    public void Dispose() => Stub.Dispose();
}
