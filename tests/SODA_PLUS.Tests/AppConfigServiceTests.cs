/*
 * Exercises AppConfigService's per-user store of environments and servers, and
 * EnvironmentService's record of the last chosen environment. Most facts first delete the settings
 * file, which brings back the built-in TEST, SANDBOX and PROD environments. They then save, delete
 * or migrate, and read back through GetEnvironmentsAsync to check keys, order and server fields.
 */
using System.IO;
using Microsoft.Extensions.Configuration;
using SODA_PLUS_MAIN.Models;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS.Tests;

/// <summary>
/// The environments file and the last-environment file are one per user, so these run in order.
/// </summary>
public class AppConfigServiceTests
{
    /// <summary>
    /// The order of the built-in environments whenever no active saved environment exists; saved
    /// additions are listed after them.
    /// </summary>
    private static readonly string[] DefaultKeys = ["TEST", "SANDBOX", "PROD"];

    /// <summary>
    /// Keeps the returned order, so assertions on keys also check the ordering.
    /// </summary>
    private static async Task<List<string>> KeysAsync() =>
        (await AppConfigService.GetEnvironmentsAsync()).Select(e => e.Key).ToList();

    [Fact]
    public async Task SavedEnvironmentsReadBackWithTheirServers()
    {
        // File.Delete does nothing when the file is absent, so this reset also works on a first
        // run.
        File.Delete(AppConfigService.GetUserSettingsPath());
        // The key is given in lower case, and the Windows server still carries a username and
        // password.
        await AppConfigService.SaveEnvironmentAsync(new EnvironmentConfig
        {
            Key = "dev", DisplayName = "Development", ColorCode = "#123456",
            Servers =
            [
                new ServerConfig { DataSource = "127.0.0.1,14330", AuthenticationType = "SqlServer", Username = "sa",
                    EncryptedPassword = "secret", TrustServerCertificate = true, ConnectTimeout = 5, Tags = ["local"] },
                new ServerConfig { DataSource = "winbox", AuthenticationType = "Windows", Username = "ignored",
                    EncryptedPassword = "ignored", TrustServerCertificate = false }
            ]
        });

        // Keys come back upper-cased.
        var dev = Assert.Single(await AppConfigService.GetEnvironmentsAsync(), e => e.Key == "DEV");
        Assert.Equal(("DEV", "Development", "#123456"), (dev.Key, dev.DisplayName, dev.ColorCode));
        var sql = dev.Servers[0];
        Assert.Equal(("127.0.0.1,14330", "SqlServer", "sa", "secret", true, 5), (sql.DataSource, sql.AuthenticationType,
            sql.Username, sql.EncryptedPassword, sql.TrustServerCertificate, sql.ConnectTimeout));
        Assert.Equal(["local"], sql.Tags!);
        var windows = dev.Servers[1];
        // The Windows-authenticated server comes back with a null username and password, and with
        // a ConnectTimeout of 30 because none was set.
        Assert.Equal(("Windows", null, null, false, 30), (windows.AuthenticationType, windows.Username,
            windows.EncryptedPassword, windows.TrustServerCertificate, windows.ConnectTimeout));
        // Lookup by key ignores case.
        Assert.Equal("DEV", (await AppConfigService.GetEnvironmentAsync("Dev"))?.Key);

        await AppConfigService.SaveEnvironmentAsync(new EnvironmentConfig { Key = "uat", DisplayName = "UAT" });
        await AppConfigService.DeleteEnvironmentAsync("dev");
        // A new environment is listed after the built-ins, and deleting by a lower-case key
        // removes DEV.
        Assert.Equal([.. DefaultKeys, "UAT"], await KeysAsync());
    }

    [Fact]
    public async Task DefaultsWhenTheFileIsMissingUnreadableOrAllInactive()
    {
        var path = AppConfigService.GetUserSettingsPath();
        File.Delete(path);
        Assert.Equal(DefaultKeys, await KeysAsync());

        // Neither a missing file nor unreadable JSON throws; both give the built-ins.
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Equal(DefaultKeys, await KeysAsync());

        // A file whose only environment is inactive has nothing active to list, so it also falls
        // back to the built-ins.
        await File.WriteAllTextAsync(path, """{ "Environments": { "OFF": { "IsActive": false } } }""");
        Assert.Equal(DefaultKeys, await KeysAsync());
    }

    [Fact]
    public async Task RemovingABuiltInEnvironmentKeepsTheOtherTwo()
    {
        File.Delete(AppConfigService.GetUserSettingsPath());
        // Deleting a built-in from a fresh state leaves the other two in order, and the deleted
        // one is not restored as a default.
        await AppConfigService.DeleteEnvironmentAsync("SANDBOX");
        Assert.Equal(["TEST", "PROD"], await KeysAsync());
    }

    [Fact]
    public async Task AddingAServerToABuiltInEnvironmentKeepsTheOtherTwo()
    {
        File.Delete(AppConfigService.GetUserSettingsPath());
        var test = (await AppConfigService.GetEnvironmentAsync("TEST"))!;
        test.Servers.Add(new ServerConfig { DataSource = "localhost" });
        // Saving one edited built-in keeps all three in their order, with the new server on TEST.
        await AppConfigService.SaveEnvironmentAsync(test);

        var environments = await AppConfigService.GetEnvironmentsAsync();
        Assert.Equal(DefaultKeys, environments.Select(e => e.Key));
        Assert.Equal(["localhost"], environments[0].Servers.Select(s => s.DataSource));
    }

    [Fact]
    public async Task ASaveWhileTheFileIsLockedFailsAndKeepsTheOtherEnvironments()
    {
        var path = AppConfigService.GetUserSettingsPath();
        File.Delete(path);
        await AppConfigService.SaveEnvironmentAsync(new EnvironmentConfig { Key = "UAT", DisplayName = "UAT" });

        // FileShare.None blocks the save's access to the file, and ThrowsAnyAsync accepts any
        // IOException subtype. Once the handle is closed, UAT is still there and DEV was not
        // added.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() =>
                AppConfigService.SaveEnvironmentAsync(new EnvironmentConfig { Key = "DEV", DisplayName = "DEV" }));
        Assert.Equal([.. DefaultKeys, "UAT"], await KeysAsync());
    }

    [Fact]
    public async Task ServersSavedAsAFlatListReadBack()
    {
        File.Delete(AppConfigService.GetUserSettingsPath());
        // Each name becomes a ServerConfig with that DataSource, in the given order, under the
        // upper-cased key.
        await AppConfigService.SaveServersForEnvironmentAsync("dev", ["alpha", "beta"]);
        var dev = (await AppConfigService.GetEnvironmentAsync("DEV"))!;
        Assert.Equal(["alpha", "beta"], dev.Servers.Select(s => s.DataSource));
    }

    [Fact]
    public async Task LegacyServerListsMigrateToEnvironments()
    {
        // Mixes the older 'Servers:<env>:<n>' layout with the 'Environments:<env>:Servers:<n>'
        // layout.
        var legacy = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Servers:TEST:0"] = "old-test-1",
            ["Servers:TEST:1"] = "old-test-2",
            ["Environments:PROD:Servers:0"] = "new-prod"
        }).Build();
        // GetServers matches the key in any case and reads either layout. It gives an empty list
        // when neither layout has the environment.
        Assert.Equal(["old-test-1", "old-test-2"], AppConfigService.GetServers(legacy, "test"));
        Assert.Equal(["new-prod"], AppConfigService.GetServers(legacy, "PROD"));
        Assert.Empty(AppConfigService.GetServers(legacy, "SANDBOX"));

        File.Delete(AppConfigService.GetUserSettingsPath());
        await AppConfigService.MigrateLegacyServersAsync(legacy);

        var environments = await AppConfigService.GetEnvironmentsAsync();
        Assert.Equal(DefaultKeys, environments.Select(e => e.Key));
        Assert.Equal(["old-test-1", "old-test-2"], environments[0].Servers.Select(s => s.DataSource));
        // Migrated servers get Windows authentication.
        Assert.All(environments[0].Servers, s => Assert.Equal("Windows", s.AuthenticationType));
        Assert.Equal(["new-prod"], environments[2].Servers.Select(s => s.DataSource));
    }

    [Fact]
    public void ChosenEnvironmentSurvivesANewInstanceAndACorruptFileClearsIt()
    {
        // SetEnvironment stores the choice in environment-settings.json next to the settings file,
        // where LoadLastEnvironment on a new instance finds it.
        new EnvironmentService().SetEnvironment("SANDBOX");

        var next = new EnvironmentService();
        next.LoadLastEnvironment();
        Assert.Equal("SANDBOX", next.CurrentEnvironment);

        // A truncated JSON file clears CurrentEnvironment to null instead of keeping the earlier
        // value.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(AppConfigService.GetUserSettingsPath())!, "environment-settings.json"), "{");
        next.LoadLastEnvironment();
        Assert.Null(next.CurrentEnvironment);
    }
}
