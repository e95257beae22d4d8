// SQL Server stand-in for tests/dev: reads a folder of .sql files into objects and the dependencies SQL Server would record.
using System.Text.RegularExpressions;

namespace Stubs.SqlServer;

sealed record DbObject(int Id, string Schema, string Name, string Type, string TypeDesc, string? Definition);

sealed record Dependency(int ReferencingId, int? ReferencedId, string? Server, string? Database, string? Schema, string Entity);

sealed class Catalog
{
    public Dictionary<string, int> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dbo"] = 1, ["guest"] = 2, ["INFORMATION_SCHEMA"] = 3, ["sys"] = 4,
    };
    public List<DbObject> Objects { get; } = new();
    public List<Dependency> Dependencies { get; } = new();
    /// <summary>CREATE TABLE and other non-module statements, in file order, to run on SQLite.</summary>
    public List<string> Scripts { get; } = new();

    /// <summary>Loads every *.sql file (sorted by path); a line holding only GO separates batches.</summary>
    /// <param name="database">A three-part name in this database counts as a local reference.</param>
    public static Catalog Load(string folder, string database)
    {
        var catalog = new Catalog();
        var modules = new List<(DbObject Obj, List<Token> Sig, int BodyStart)>();
        var files = Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories).Order(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var batches = Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            foreach (var batch in batches.Select(b => b.Trim()).Where(b => b.Length > 0))
            {
                var sig = SqlText.Significant(SqlText.Tokenize(batch));
                if (sig.Count == 0) continue;
                if (Header(sig) is not (string type, string desc, List<string> name, int bodyStart))
                {
                    catalog.Scripts.Add(batch);
                    continue;
                }
                string schema = name.Count > 1 && name[^2] != "" ? name[^2] : "dbo";
                if (!catalog.Schemas.ContainsKey(schema)) catalog.Schemas[schema] = catalog.Schemas.Values.Max() + 1;
                var obj = new DbObject(1001 + catalog.Objects.Count, schema, name[^1], type, desc, type == "U " ? null : batch);
                catalog.Objects.Add(obj);
                if (type == "U ") catalog.Scripts.Add(batch);
                else modules.Add((obj, sig, bodyStart));
            }
        }
        foreach (var (obj, sig, bodyStart) in modules) catalog.FindDependencies(obj, sig, bodyStart, database);
        return catalog;
    }

    public DbObject? Find(string schema, string name) => Objects.FirstOrDefault(o =>
        o.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase) && o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public DbObject? Find(long id) => Objects.FirstOrDefault(o => o.Id == id);

    /// <summary>OBJECT_ID's lookup: 'x' and '[x]' mean dbo.x; 'Db.dbo.x' ignores the database.</summary>
    public DbObject? Resolve(string text) =>
        SqlText.ParseName(text) is { } p ? Find(p.Count > 1 && p[^2] != "" ? p[^2] : "dbo", p[^1]) : null;

    // CREATE [OR ALTER] TABLE|VIEW|PROC|FUNCTION name: its type, type_desc, name parts and where the body starts.
    static (string, string, List<string>, int)? Header(List<Token> sig)
    {
        if (!sig[0].Is("CREATE")) return null;
        int i = 1;
        if (i + 1 < sig.Count && sig[i].Is("OR") && sig[i + 1].Is("ALTER")) i += 2;
        if (i + 1 >= sig.Count || !sig[i + 1].IsName) return null;
        string kind = sig[i++].Text.ToUpperInvariant();
        var name = SqlText.ReadName(sig, ref i);
        (string, string)? type = kind switch
        {
            "TABLE" => ("U ", "USER_TABLE"),
            "VIEW" => ("V ", "VIEW"),
            "PROC" or "PROCEDURE" => ("P ", "SQL_STORED_PROCEDURE"),
            "FUNCTION" => FunctionType(sig, i),
            _ => null,
        };
        return type is (string code, string desc) ? (code, desc, name, i) : null;
    }

    static (string, string) FunctionType(List<Token> sig, int i)
    {
        while (i + 1 < sig.Count && !sig[i].Is("RETURNS")) i++;
        if (i + 1 < sig.Count && sig[i + 1].Is("TABLE")) return ("IF", "SQL_INLINE_TABLE_VALUED_FUNCTION");
        if (i + 1 < sig.Count && sig[i + 1].Kind == Tk.Variable) return ("TF", "SQL_TABLE_VALUED_FUNCTION");
        return ("FN", "SQL_SCALAR_FUNCTION");
    }

    // Every dotted name in the body that names a catalog object, or another database / server;
    // comments and strings are not tokens of sig, so names in them never count.
    void FindDependencies(DbObject from, List<Token> sig, int start, string database)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = start; i < sig.Count;)
        {
            if (!sig[i].IsName || sig[i - 1].IsSymbol(".")) { i++; continue; }
            var parts = SqlText.ReadName(sig, ref i);
            if (parts.Count > 4 || parts[^1] == "" || parts.Any(p => p.StartsWith('#'))) continue;
            if (Reference(from, parts, database) is { } d && seen.Add($"{d.Server}.{d.Database}.{d.Schema}.{d.Entity}"))
                Dependencies.Add(d);
        }
    }

    Dependency? Reference(DbObject from, List<string> p, string database)
    {
        string? schema = p.Count > 1 && p[^2] != "" ? p[^2] : null;
        bool local = p.Count < 3 || (p.Count == 3 && p[0].Equals(database, StringComparison.OrdinalIgnoreCase));
        if (local)
        {
            var target = schema != null ? Find(schema, p[^1]) : Find(from.Schema, p[^1]) ?? Find("dbo", p[^1]);
            if (target != null) return new(from.Id, target.Id, null, null, schema, p[^1]);
        }
        if (p.Count == 3 && Find(p[0], p[1]) is { } table) // schema.table.column
            return new(from.Id, table.Id, null, null, p[0], p[1]);
        if (local) return null;
        return new(from.Id, null, p.Count == 4 ? p[0] : null, p[^3], schema, p[^1]);
    }
}
