// SQL Server stand-in for tests/dev: runs T-SQL loosely on one in-memory SQLite database holding the catalog.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

abstract record Outcome;
sealed record ResultSet(string[] Names, string?[] DeclaredTypes, List<object?[]> Rows) : Outcome;
sealed record Affected(int Count) : Outcome;
sealed record Failed(int Number, string Message) : Outcome;
sealed record DatabaseChanged(string Old, string New) : Outcome;

sealed class SessionState
{
    public string Database = "master";
    public string User = "";
    public int Spid;
}

/// <summary>
/// One SQLite connection shared by all sessions (calls are serialised by a lock). Catalog tables live in
/// attached databases named after their schema (so dbo.Customers works), sys.* in one attached as sys.
/// </summary>
sealed class SqlEngine : IDisposable
{
    public const string Version = "Microsoft SQL Server stand-in 16.0 (TDS 7.4, SQL run on SQLite)\n\tfor tests and development only";
    public const string Edition = "Stand-in Edition";

    readonly SqliteConnection db = new("Data Source=:memory:");
    readonly Catalog catalog;
    readonly string serverName;
    SessionState current = new();

    public SqlEngine(Catalog catalog, string serverName, Action<string>? log)
    {
        this.catalog = catalog;
        this.serverName = serverName;
        db.Open();
        RegisterFunctions();
        Run("ATTACH ':memory:' AS sys");
        foreach (var schema in catalog.Schemas.Where(s => s.Value == 1 || s.Value > 4))
            Run($"ATTACH ':memory:' AS [{schema.Key}]");
        Run("""
            CREATE TABLE sys.schemas(schema_id INT, name NVARCHAR(128));
            CREATE TABLE sys.objects(object_id INT, name NVARCHAR(128), schema_id INT, type CHAR(2), type_desc NVARCHAR(60));
            CREATE TABLE sys.sql_modules(object_id INT, definition NVARCHAR);
            CREATE TABLE sys.sql_expression_dependencies(referencing_id INT, referenced_id INT,
                referenced_server_name NVARCHAR(128), referenced_database_name NVARCHAR(128),
                referenced_schema_name NVARCHAR(128), referenced_entity_name NVARCHAR(128));
            CREATE VIEW sys.tables AS SELECT * FROM objects WHERE type = 'U ';
            CREATE VIEW sys.views AS SELECT * FROM objects WHERE type = 'V ';
            CREATE VIEW sys.procedures AS SELECT * FROM objects WHERE type = 'P ';
            """);
        foreach (var (name, id) in catalog.Schemas) Run("INSERT INTO sys.schemas VALUES (@0, @1)", id, name);
        foreach (var o in catalog.Objects)
        {
            Run("INSERT INTO sys.objects VALUES (@0, @1, @2, @3, @4)", o.Id, o.Name, catalog.Schemas[o.Schema], o.Type, o.TypeDesc);
            if (o.Definition != null) Run("INSERT INTO sys.sql_modules VALUES (@0, @1)", o.Id, o.Definition);
        }
        foreach (var d in catalog.Dependencies)
            Run("INSERT INTO sys.sql_expression_dependencies VALUES (@0, @1, @2, @3, @4, @5)",
                d.ReferencingId, d.ReferencedId, d.Server, d.Database, d.Schema, d.Entity);
        // Tables (translated loosely) and sample rows, so that user queries over them work; what SQLite cannot take is skipped.
        foreach (var script in catalog.Scripts)
            foreach (var failed in Execute(script, [], new SessionState()).OfType<Failed>())
                log?.Invoke($"catalog statement skipped: {failed.Message}");
    }

    void Run(string sql, params object?[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    void RegisterFunctions()
    {
        static string? Text(object? v) => v is null or DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        static long? Id(object? v) => v is long or int or double or string && long.TryParse(Text(v), out var id) ? id : null;
        db.CreateFunction("OBJECT_ID", (object? name) => Text(name) is { } n ? catalog.Resolve(n)?.Id : null);
        db.CreateFunction("OBJECT_ID", (object? name, object? type) =>
            Text(name) is { } n && catalog.Resolve(n) is { } o && o.Type.Trim().Equals(Text(type)?.Trim(), StringComparison.OrdinalIgnoreCase) ? o.Id : (int?)null);
        db.CreateFunction("OBJECT_NAME", (object? id) => Id(id) is { } i ? catalog.Find(i)?.Name : null);
        db.CreateFunction("OBJECT_SCHEMA_NAME", (object? id) => Id(id) is { } i ? catalog.Find(i)?.Schema : null);
        db.CreateFunction("OBJECT_DEFINITION", (object? id) => Id(id) is { } i ? catalog.Find(i)?.Definition : null);
        // SCHEMA_NAME() always gives dbo here, whereas SQL Server gives the caller's default
        // schema.
        db.CreateFunction("SCHEMA_NAME", () => "dbo");
        db.CreateFunction("SCHEMA_NAME", (object? id) => catalog.Schemas.FirstOrDefault(s => s.Value == Id(id)).Key);
        db.CreateFunction("DB_NAME", () => current.Database);
        db.CreateFunction("SUSER_SNAME", () => current.User);
        // GETDATE returns text in the form yyyy-MM-dd HH:mm:ss.fff, not a datetime value as in SQL
        // Server, so results built on it are typed as text.
        db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        db.CreateFunction("SERVERPROPERTY", (object? name) => Text(name)?.ToLowerInvariant() switch
        {
            "edition" => Edition,
            "productversion" => "16.0.1000.6",
            "productlevel" => "RTM",
            "servername" or "machinename" => serverName,
            "engineedition" => "3",
            _ => null,
        });
    }

    string? Global(string name) => name.ToUpperInvariant() switch
    {
        "@@SERVERNAME" => SqlText.Quote(serverName),
        "@@VERSION" => SqlText.Quote(Version),
        "@@SPID" => current.Spid.ToString(CultureInfo.InvariantCulture),
        "@@ROWCOUNT" => "changes()",
        _ => null,
    };

    /// <summary>Runs a batch statement by statement; stops at the first error, which it returns as Failed.</summary>
    public List<Outcome> Execute(string batch, IReadOnlyList<(string Name, object? Value)> args, SessionState session)
    {
        var outcomes = new List<Outcome>();
        lock (db)
        {
            current = session;
            foreach (var statement in SqlText.Statements(batch))
            {
                var sig = SqlText.Significant(statement);
                if (sig[0].Is("SET")) continue; // session options mean nothing here
                // USE only renames the session's database. Any name is accepted and the same data
                // stays in view, whereas SQL Server rejects a database that does not exist.
                if (sig[0].Is("USE") && sig.Count > 1)
                {
                    outcomes.Add(new DatabaseChanged(session.Database, sig[1].Name));
                    session.Database = sig[1].Name;
                    continue;
                }
                try
                {
                    outcomes.Add(Run(SqlText.ToSqlite(statement, Global), args));
                }
                catch (Exception e) when (e is SqliteException or InvalidOperationException or ArgumentException or FormatException)
                {
                    // Every error ends the batch here, whereas in SQL Server some errors, such as
                    // a constraint violation, end only their own statement and the batch goes on.
                    outcomes.Add(new Failed(ErrorNumber(e.Message), e.Message));
                    break;
                }
            }
        }
        return outcomes;
    }

    Outcome Run(string sql, IReadOnlyList<(string Name, object? Value)> args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        if (reader.FieldCount == 0) return new Affected(reader.RecordsAffected);
        var names = new string[reader.FieldCount];
        var types = new string?[reader.FieldCount];
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = reader.GetName(i);
            try { types[i] = reader.GetDataTypeName(i); } catch (InvalidOperationException) { }
        }
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[names.Length];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new ResultSet(names, types, rows);
    }

    // SQL Server's numbers for the errors tests are most likely to meet.
    static int ErrorNumber(string message) =>
        message.Contains("no such table") ? 208 : message.Contains("syntax error") ? 102 : message.Contains("no such column") ? 207 : 50000;

    public void Dispose() => db.Dispose();
}
