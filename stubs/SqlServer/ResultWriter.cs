// SQL Server stand-in for tests/dev: writes a SQLite result as COLMETADATA and ROW tokens, choosing a TDS type per column.
using System.Globalization;
using System.Text;

namespace Stubs.SqlServer;

static class ResultWriter
{
    enum Column { Bit, Int, BigInt, Float, Text, LongText, Binary, LongBinary }

    public static void Write(TokenWriter w, ResultSet rs)
    {
        var kinds = Enumerable.Range(0, rs.Names.Length).Select(c => KindOf(rs, c)).ToArray();
        w.Byte(0x81); // COLMETADATA
        w.U16(kinds.Length);
        for (int c = 0; c < kinds.Length; c++)
        {
            w.I32(0); // user type
            // Every column is sent as nullable, whereas SQL Server sends each column's real
            // nullability.
            w.U16(0x0001); // flags: nullable
            switch (kinds[c])
            {
                case Column.Bit: w.Byte(0x68); w.Byte(1); break; // BITN
                case Column.Int: w.Byte(0x26); w.Byte(4); break; // INTN(4)
                case Column.BigInt: w.Byte(0x26); w.Byte(8); break; // INTN(8)
                case Column.Float: w.Byte(0x6D); w.Byte(8); break; // FLTN(8)
                case Column.Text: w.Byte(0xE7); w.U16(8000); w.Bytes(TokenWriter.Collation); break; // NVARCHAR(4000)
                case Column.LongText: w.Byte(0xE7); w.U16(0xFFFF); w.Bytes(TokenWriter.Collation); break; // NVARCHAR(MAX)
                case Column.Binary: w.Byte(0xA5); w.U16(8000); break; // VARBINARY(8000)
                case Column.LongBinary: w.Byte(0xA5); w.U16(0xFFFF); break; // VARBINARY(MAX)
            }
            var name = rs.Names[c];
            w.BVarChar(name.Length > 128 ? name[..128] : name);
        }
        foreach (var row in rs.Rows)
        {
            w.Byte(0xD1); // ROW
            for (int c = 0; c < kinds.Length; c++) WriteValue(w, kinds[c], row[c]);
        }
    }

    // SQLite types values, not columns: look at the column's values, then at its declared type.
    static Column KindOf(ResultSet rs, int c)
    {
        var values = rs.Rows.Select(r => r[c]).Where(v => v != null).ToList();
        var declared = rs.DeclaredTypes[c]?.ToUpperInvariant() ?? "";
        // No TDS date or decimal types are ever sent. DECIMAL, NUMERIC and MONEY columns go out as
        // 8-byte floats, and dates, which are held as text, go out as NVARCHAR, where SQL Server
        // would keep the declared type.
        bool real = declared is "REAL" or "FLOAT" or "DOUBLE" or "DECIMAL" or "NUMERIC" or "MONEY";
        if (values.All(v => v is long) && !real)
            return declared == "BIT" ? Column.Bit
                : values.Count == 0 && !declared.Contains("INT") ? Column.Text
                : values.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? Column.Int : Column.BigInt;
        if (values.All(v => v is long or double)) return Column.Float;
        if (values.All(v => v is byte[])) return values.Max(v => ((byte[])v!).Length) > 8000 ? Column.LongBinary : Column.Binary;
        return values.Max(v => Text(v).Length) > 4000 ? Column.LongText : Column.Text;
    }

    static string Text(object? v) => v switch
    {
        string s => s,
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    static void WriteValue(TokenWriter w, Column kind, object? v)
    {
        switch (kind)
        {
            case Column.Bit or Column.Int or Column.BigInt or Column.Float when v == null: w.Byte(0); break;
            case Column.Bit: w.Byte(1); w.Byte((long)v! != 0 ? (byte)1 : (byte)0); break;
            case Column.Int: w.Byte(4); w.I32((int)(long)v!); break;
            case Column.BigInt: w.Byte(8); w.I64((long)v!); break;
            case Column.Float: w.Byte(8); w.F64(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
            case Column.Text or Column.Binary when v == null: w.U16(0xFFFF); break;
            case Column.Text: { var b = Encoding.Unicode.GetBytes(Text(v)); w.U16(b.Length); w.Bytes(b); break; }
            case Column.Binary: { var b = (byte[])v!; w.U16(b.Length); w.Bytes(b); break; }
            case Column.LongText: w.Plp(v == null ? null : Encoding.Unicode.GetBytes(Text(v))); break;
            case Column.LongBinary: w.Plp((byte[]?)v); break;
        }
    }
}
