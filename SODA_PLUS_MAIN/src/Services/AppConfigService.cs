/*
 * Reads, edits and stores the environment and server settings kept as JSON, mainly in a per-user
 * file. Reads go through GetUserEnvironmentsAsync and ParseEnvironmentConfig, falling back to a
 * built-in set of three environments. Every write is a load-mutate-save cycle in UpsertJsonAsync,
 * which leaves other top-level keys untouched and ends in SaveJsonAsync's temp-file replace.
 * Before an environment is saved or deleted, KeepListedDefaultsAsync runs, so the defaults shown
 * in the list are written into the file first. A separate path reads flat server-name lists from
 * IConfiguration and can migrate them into the environment format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace SODA_PLUS_MAIN.Services
{
    // Persistence + retrieval of environment / server configuration.
    //
    // Environments are read from the user-writable settings file at
    // %APPDATA%\SODA_PLUS\appsettings.user.json; when that file is missing or
    // holds no active environments, a built-in default set is returned.
    //
    // Edits go to the user-writable file unless a caller explicitly asks for
    // the install-dir appsettings.json (which may be read-only on per-machine
    // MSI installs).
    public static class AppConfigService
    {
        /// <summary>
        /// Indented output keeps the settings file readable when someone edits it by hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonWriteOptions = new()
        {
            WriteIndented = true
        };

        // ---------------------------------------------------------------
        // Environments (Name / Tag / Key + Servers[])
        // ---------------------------------------------------------------

        public static async Task<List<Models.EnvironmentConfig>> GetEnvironmentsAsync()
        {
            // Only active environments count here. A user file whose environments are all inactive
            // still gives the built-in defaults.
            var list = await GetUserEnvironmentsAsync();
            if (list.Count > 0) return list;
            return GetDefaultEnvironments();
        }

        /// <summary>
        /// The active environments of the user file; empty when the file is missing, unreadable
        /// or holds none.
        /// </summary>
        private static async Task<List<Models.EnvironmentConfig>> GetUserEnvironmentsAsync()
        {
            // The list is built in file order. It contains only nodes that parse and are active.
            var list = new List<Models.EnvironmentConfig>();
            string userPath = GetUserSettingsPath();
            if (File.Exists(userPath))
            {
                try
                {
                    var user = await LoadJsonAsync(userPath);
                    // A missing or non-object "Environments" value yields an empty list, which
                    // callers treat as "use defaults".
                    if (user["Environments"] is JsonObject envObj)
                    {
                        foreach (var kvp in envObj)
                        {
                            // A value that is not an object becomes null here and is skipped.
                            var cfg = ParseEnvironmentConfig(kvp.Key, kvp.Value as JsonObject);
                            if (cfg != null && cfg.IsActive) list.Add(cfg);
                        }
                    }
                }
                catch { list.Clear(); }
            }
            // Any exception in parsing discards every environment read so far. For example, a
            // "IsActive": "yes" string makes GetValue<bool> throw, so the whole file reads as
            // empty and the defaults are listed.
            return list;
        }

        public static async Task<Models.EnvironmentConfig?> GetEnvironmentAsync(string environmentKey)
        {
            // The match ignores case, so "prod" finds a "PROD" key. When no environment matches,
            // the result is null, and that includes keys that exist only as inactive entries.
            return (await GetEnvironmentsAsync()).FirstOrDefault(e =>
                e.Key.Equals(environmentKey, StringComparison.OrdinalIgnoreCase));
        }

        public static async Task SaveEnvironmentAsync(Models.EnvironmentConfig environment)
        {
            // This must run before the write. Otherwise, saving one environment into an empty file
            // would leave only that one, and the listed defaults would disappear.
            await KeepListedDefaultsAsync();
            await WriteEnvironmentAsync(environment);
        }

        private static async Task WriteEnvironmentAsync(Models.EnvironmentConfig environment)
        {
            // The environment's whole node is rebuilt and replaces the stored one. Properties of
            // the old node that are not written below are lost.
            await UpsertJsonAsync(userScoped: true, mutate: root =>
            {
                var envRoot = root["Environments"] as JsonObject ?? new JsonObject();
                root["Environments"] = envRoot;

                // DisplayName, IsActive and IsProduction are always written. Optional strings are
                // written only when non-empty, so reading them back gives null.
                var node = new JsonObject
                {
                    ["DisplayName"] = environment.DisplayName,
                    ["IsActive"] = environment.IsActive,
                    ["IsProduction"] = environment.IsProduction
                };
                if (!string.IsNullOrEmpty(environment.Description)) node["Description"] = environment.Description;
                if (!string.IsNullOrEmpty(environment.ColorCode)) node["ColorCode"] = environment.ColorCode;
                if (!string.IsNullOrEmpty(environment.DefaultConnectionString)) node["DefaultConnectionString"] = environment.DefaultConnectionString;

                // With no servers, the "Servers" property is left out. ParseEnvironmentConfig then
                // leaves the server list as the model builds it.
                if (environment.Servers.Count > 0)
                {
                    var serversArr = new JsonArray();
                    foreach (var server in environment.Servers)
                    {
                        var serverNode = new JsonObject
                        {
                            ["DataSource"] = server.DataSource,
                            ["AuthenticationType"] = server.AuthenticationType,
                            ["TrustServerCertificate"] = server.TrustServerCertificate,
                            ["ConnectTimeout"] = server.ConnectTimeout,
                            ["IsActive"] = server.IsActive
                        };
                        if (!string.IsNullOrEmpty(server.DisplayName)) serverNode["DisplayName"] = server.DisplayName;
                        // Credentials are kept only for "SqlServer" authentication. Saving a
                        // server with any other type drops a stored username and password.
                        if (server.AuthenticationType == "SqlServer")
                        {
                            if (!string.IsNullOrEmpty(server.Username)) serverNode["Username"] = server.Username;
                            if (!string.IsNullOrEmpty(server.EncryptedPassword)) serverNode["EncryptedPassword"] = server.EncryptedPassword;
                        }
                        if (server.Tags != null && server.Tags.Count > 0)
                        {
                            var tagsArr = new JsonArray();
                            foreach (var t in server.Tags) tagsArr.Add(t);
                            serverNode["Tags"] = tagsArr;
                        }
                        serversArr.Add(serverNode);
                    }
                    node["Servers"] = serversArr;
                }

                // Keys are stored in upper case. Saving key "test" overwrites an existing "TEST"
                // node instead of adding a second one.
                envRoot[environment.Key.ToUpperInvariant()] = node;
            });
        }

        public static async Task DeleteEnvironmentAsync(string environmentKey)
        {
            // For example, with an empty user file, deleting "prod" first writes TEST, SANDBOX and
            // PROD, then removes PROD, leaving TEST and SANDBOX.
            await KeepListedDefaultsAsync();
            await UpsertJsonAsync(userScoped: true, mutate: root =>
            {
                if (root["Environments"] is JsonObject envRoot)
                {
                    // Removal uses the upper-cased key. A node stored under a mixed-case key by
                    // other means is not removed. A missing key or a missing "Environments" object
                    // makes this a no-op that still rewrites the file.
                    envRoot.Remove(environmentKey.ToUpperInvariant());
                }
            });
        }

        /// <summary>
        /// While the user file holds no active environment the built-in set is listed, so an edit
        /// starts from that set and the file then holds what the list showed plus the edit.
        /// </summary>
        private static async Task KeepListedDefaultsAsync()
        {
            // This uses the same active-only test as GetEnvironmentsAsync, so the file is seeded
            // exactly when the list shows defaults.
            if ((await GetUserEnvironmentsAsync()).Count > 0) return;
            // Each default goes through its own load and save of the file.
            foreach (var env in GetDefaultEnvironments()) await WriteEnvironmentAsync(env);
        }

        public static async Task SaveEnvironmentsAsync(List<Models.EnvironmentConfig> environments)
        {
            foreach (var env in environments)
            {
                // Each environment is saved separately, with its own defaults check and file
                // rewrite. An exception stops the loop, and environments already saved stay saved.
                await SaveEnvironmentAsync(env);
            }
        }

        // ---------------------------------------------------------------
        // Servers (legacy flat string lists per environment)
        // ---------------------------------------------------------------

        public static List<string> GetServers(IConfiguration config, string environment)
        {
            // Any exception from configuration binding gives an empty list instead of propagating.
            try
            {
                // Try new format first
                var envSection = config.GetSection($"Environments:{environment}");
                if (envSection.Exists())
                {
                    // The new-format list is used only when it binds to a non-empty string list.
                    // Otherwise the legacy "Servers:{ENV}" section is tried.
                    var servers = envSection.GetSection("Servers").Get<List<string>>();
                    if (servers != null && servers.Count > 0) return servers;
                }

                // Fallback to old format
                var oldSection = config.GetSection($"Servers:{environment?.ToUpperInvariant()}");
                if (oldSection.Exists())
                {
                    var servers = oldSection.Get<string[]>();
                    if (servers != null) return servers.ToList();
                }

                return new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        public static Dictionary<string, List<string>> GetAllServers(IConfiguration config)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Only these three fixed keys are collected. Each one is present in the result, even
            // with an empty list, and lookups ignore case.
            foreach (var env in new[] { "TEST", "SANDBOX", "PROD" })
            {
                result[env] = GetServers(config, env);
            }
            return result;
        }

        // ---------------------------------------------------------------
        // Persistence (user-writable file)
        // ---------------------------------------------------------------

        public static async Task SaveServersForEnvironmentAsync(
            string? environment, List<string>? servers, bool userScoped = true)
        {
            await UpsertJsonAsync(userScoped, mutate: root =>
            {
                // A null environment is stored under "TEST".
                environment ??= "TEST";
                var envName = environment.ToUpperInvariant();
                var environmentsNode = root["Environments"] as JsonObject ?? new JsonObject();
                root["Environments"] = environmentsNode;

                // The existing node is reused, so its other properties, such as DisplayName or
                // IsActive, survive. Only "Servers" changes.
                var envNode = environmentsNode[envName] as JsonObject ?? new JsonObject();
                environmentsNode[envName] = envNode;

                if (servers == null || servers.Count == 0)
                {
                    // An empty or null list removes the servers instead of writing an empty array.
                    envNode.Remove("Servers");
                    return;
                }

                var arr = new JsonArray();
                foreach (var srv in servers)
                {
                    // Blank or whitespace-only names are dropped. The array holds plain strings,
                    // which replace any object-form servers stored for this environment.
                    if (!string.IsNullOrWhiteSpace(srv)) arr.Add(srv);
                }
                // A node created here has no IsActive and so reads back as active. Its DisplayName
                // falls back to its key.
                envNode["Servers"] = arr;
            });
        }

        public static async Task MigrateLegacyServersAsync(IConfiguration config)
        {
            try
            {
                var all = GetAllServers(config);
                var hasValues = all.Any(kvp => kvp.Value.Count > 0);
                // Nothing is written when all three legacy lists are empty, so a run with no
                // legacy data leaves the user file unchanged.
                if (!hasValues) return;

                foreach (var kvp in all)
                {
                    if (kvp.Value.Count == 0) continue;
                    // Each migrated server gets Windows authentication. The environment is marked
                    // production only for the "PROD" key.
                    var envCfg = new Models.EnvironmentConfig
                    {
                        Key = kvp.Key.ToUpperInvariant(),
                        DisplayName = kvp.Key,
                        IsActive = true,
                        IsProduction = kvp.Key.Equals("PROD", StringComparison.OrdinalIgnoreCase),
                        Servers = kvp.Value.Select(s => new Models.ServerConfig
                        {
                            DataSource = s,
                            AuthenticationType = "Windows",
                            IsActive = true
                        }).ToList()
                    };
                    // The saved node replaces any node already stored under the same key. The
                    // first save also seeds the defaults when the file holds no active
                    // environment.
                    await SaveEnvironmentAsync(envCfg);
                }
            }
            catch
            {
                // Migration is best-effort; never blow up startup.
            }
        }

        // ---------------------------------------------------------------
        // Paths, defaults and parsing
        // ---------------------------------------------------------------

        public static string GetUserSettingsPath()
        {
            // The folder sits under the current user's application-data folder.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SODA_PLUS");
            // Calling this creates the folder as a side effect, so even read paths can create it.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "appsettings.user.json");
        }

        /// <summary>
        /// Each call returns fresh objects, so a caller changing them does not affect later calls.
        /// </summary>
        private static List<Models.EnvironmentConfig> GetDefaultEnvironments()
        {
            // Used when the user settings file is missing, unreadable or
            // holds no active environments.
            return new List<Models.EnvironmentConfig>
            {
                new() { Key = "TEST", DisplayName = "Test Environment", Description = "Testing and QA environment",
                    IsActive = true, IsProduction = false, ColorCode = "#FFA500" },
                new() { Key = "SANDBOX", DisplayName = "Sandbox (Development)", Description = "Development and experimentation environment",
                    IsActive = true, IsProduction = false, ColorCode = "#4CAF50" },
                new() { Key = "PROD", DisplayName = "Production", Description = "Live production environment - USE WITH CAUTION",
                    IsActive = true, IsProduction = true, ColorCode = "#F44336" }
            };
        }

        private static Models.EnvironmentConfig? ParseEnvironmentConfig(string key, JsonObject? node)
        {
            // A non-object value, or null, is not an environment.
            if (node == null) return null;
            // Missing properties take these values: DisplayName falls back to the key, IsActive to
            // true and IsProduction to false. A value of the wrong JSON type makes GetValue throw.
            var cfg = new Models.EnvironmentConfig
            {
                Key = key,
                DisplayName = node["DisplayName"]?.GetValue<string>() ?? key,
                Description = node["Description"]?.GetValue<string>(),
                DefaultConnectionString = node["DefaultConnectionString"]?.GetValue<string>(),
                IsActive = node["IsActive"]?.GetValue<bool>() ?? true,
                IsProduction = node["IsProduction"]?.GetValue<bool>() ?? false,
                ColorCode = node["ColorCode"]?.GetValue<string>()
            };
            if (node["Servers"] is JsonArray serversArr)
            {
                foreach (var item in serversArr)
                {
                    // A string item is a server saved by SaveServersForEnvironmentAsync and reads
                    // as that DataSource with the defaults below. Other items that are not objects
                    // are skipped.
                    if (item is JsonValue srvValue && srvValue.TryGetValue<string>(out var dataSource))
                    {
                        cfg.Servers.Add(new Models.ServerConfig { DataSource = dataSource });
                        continue;
                    }
                    // Items that are neither strings nor objects are skipped, for example numbers
                    // or nested arrays.
                    if (item is not JsonObject srvNode) continue;
                    // Missing server properties take these values: an empty DataSource, "Windows"
                    // authentication, TrustServerCertificate true, a 30-second timeout, and
                    // active.
                    var server = new Models.ServerConfig
                    {
                        DataSource = srvNode["DataSource"]?.GetValue<string>() ?? "",
                        DisplayName = srvNode["DisplayName"]?.GetValue<string>(),
                        AuthenticationType = srvNode["AuthenticationType"]?.GetValue<string>() ?? "Windows",
                        Username = srvNode["Username"]?.GetValue<string>(),
                        EncryptedPassword = srvNode["EncryptedPassword"]?.GetValue<string>(),
                        TrustServerCertificate = srvNode["TrustServerCertificate"]?.GetValue<bool>() ?? true,
                        ConnectTimeout = srvNode["ConnectTimeout"]?.GetValue<int>() ?? 30,
                        IsActive = srvNode["IsActive"]?.GetValue<bool>() ?? true
                    };
                    // Tags stays as the model builds it unless the node has a "Tags" array.
                    if (srvNode["Tags"] is JsonArray tagsArr)
                    {
                        server.Tags = new List<string>();
                        foreach (var tag in tagsArr)
                        {
                            // Null array entries and empty strings are skipped. A non-string tag
                            // throws, which makes the whole user file read as empty.
                            var tagStr = tag?.GetValue<string>();
                            if (!string.IsNullOrEmpty(tagStr)) server.Tags.Add(tagStr);
                        }
                    }
                    cfg.Servers.Add(server);
                }
            }
            return cfg;
        }

        // ---------------------------------------------------------------
        // JSON file IO helpers
        // ---------------------------------------------------------------

        private static async Task UpsertJsonAsync(bool userScoped, Action<JsonObject> mutate)
        {
            // A non-user-scoped write targets appsettings.json beside the executable.
            var path = userScoped
                ? GetUserSettingsPath()
                : Path.Combine(AppContext.BaseDirectory, "appsettings.json");

            // Loading, mutating and saving happen in that order, so the mutation sees and keeps
            // every other key in the file.
            var root = await LoadJsonAsync(path).ConfigureAwait(false);
            mutate(root);
            await SaveJsonAsync(path, root).ConfigureAwait(false);
        }

        private static async Task<JsonObject> LoadJsonAsync(string path)
        {
            try
            {
                // A missing file yields an empty object, so the first save creates the file from
                // scratch.
                if (File.Exists(path))
                {
                    await using var fs = File.OpenRead(path);
                    // A file whose root is not a JSON object, or that does not parse, becomes an
                    // empty object. The next save then overwrites it with only the mutated
                    // content.
                    return (await JsonNode.ParseAsync(fs).ConfigureAwait(false)) as JsonObject ?? new JsonObject();
                }
            }
            catch (JsonException)
            {
                // Corrupt - start fresh. A file that cannot be opened throws, so a save fails
                // instead of overwriting it.
            }
            // Reached only when the file is missing or fails to parse.
            return new JsonObject();
        }

        private static async Task SaveJsonAsync(string path, JsonObject root)
        {
            // Ensure folder exists for the user-writable path.
            string? dir = Path.GetDirectoryName(path);
            // The folder is recreated if it was removed after the path was resolved.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Write to .tmp, then replace the target.
            string tmp = path + ".tmp";
            // A leftover .tmp from an earlier run is overwritten here.
            await File.WriteAllTextAsync(tmp, root.ToJsonString(JsonWriteOptions)).ConfigureAwait(false);
            // The target is deleted first because File.Move without overwrite throws when the
            // destination exists. Between the delete and the move, the settings file is briefly
            // absent.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
