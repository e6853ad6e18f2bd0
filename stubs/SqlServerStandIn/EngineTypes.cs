// Stand-in for SQL Server: the SQL Server data types, how their values are stored in SQLite and how
// they come back as the CLR values of the shared contracts.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// A SQL Server type as the catalog describes it: the system type, the user type (an alias type or
/// the system type itself) and max_length in bytes (-1 for max), precision and scale.
/// </summary>
internal sealed record TypeInfo(string Name, byte SystemTypeId, int UserTypeId, short MaxLength, byte Precision, byte Scale)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The system types: name, id, max_length, precision, scale.</summary>
    public static readonly (string Name, byte Id, short Length, byte Precision, byte Scale)[] System =
    [
        ("image", 34, 16, 0, 0), ("text", 35, 16, 0, 0), ("uniqueidentifier", 36, 16, 0, 0), ("date", 40, 3, 10, 0),
        ("time", 41, 5, 16, 7), ("datetime2", 42, 8, 27, 7), ("datetimeoffset", 43, 10, 34, 7), ("tinyint", 48, 1, 3, 0),
        ("smallint", 52, 2, 5, 0), ("int", 56, 4, 10, 0), ("smalldatetime", 58, 4, 16, 0), ("real", 59, 4, 24, 0),
        ("money", 60, 8, 19, 4), ("datetime", 61, 8, 23, 3), ("float", 62, 8, 53, 0), ("sql_variant", 98, 8016, 0, 0),
        ("ntext", 99, 16, 0, 0), ("bit", 104, 1, 1, 0), ("decimal", 106, 17, 38, 38), ("numeric", 108, 17, 38, 38),
        ("smallmoney", 122, 4, 10, 4), ("bigint", 127, 8, 19, 0), ("varbinary", 165, 8000, 0, 0), ("varchar", 167, 8000, 0, 0),
        ("binary", 173, 8000, 0, 0), ("char", 175, 8000, 0, 0), ("timestamp", 189, 8, 0, 0), ("nvarchar", 231, 8000, 0, 0),
        ("nchar", 239, 8000, 0, 0), ("xml", 241, -1, 0, 0), ("sysname", 231, 256, 0, 0)
    ];

    public bool IsText => Name is "char" or "varchar" or "nchar" or "nvarchar" or "sysname";
    public bool IsUnicode => Name is "nchar" or "nvarchar" or "sysname";
    public bool IsBinary => Name is "binary" or "varbinary";
    public bool IsDate => Name is "date" or "datetime" or "datetime2";
    public bool IsInteger => Name is "bit" or "tinyint" or "smallint" or "int" or "bigint";
    public bool IsLob => MaxLength == -1;
    /// <summary>Variable-length types take their actual size in a row; the others their max_length.</summary>
    public bool IsVariable => Name is "varchar" or "nvarchar" or "varbinary" or "sysname";

    /// <summary>The type of a system type name with its arguments (null for a name that is no system type).</summary>
    public static TypeInfo? FromName(string name, IReadOnlyList<string> args)
    {
        var lower = name.ToLowerInvariant();
        var sys = Array.FindIndex(System, s => s.Name == lower);
        if (sys < 0) return null;
        var (n, id, len, prec, scale) = System[sys];
        int A(int k, int dflt) => args.Count > k ? int.Parse(args[k], Inv) : dflt;
        bool max = args.Count > 0 && args[0].Equals("max", StringComparison.OrdinalIgnoreCase);
        switch (n)
        {
            case "char" or "varchar" or "binary" or "varbinary":
                if (max && n is "char" or "binary") throw new SqlServerError(2716, $"Column, parameter, or variable #1: Cannot specify a column width on data type {n}.");
                len = max ? (short)-1 : (short)A(0, 1);
                if (len == 0 || len > 8000) throw new SqlServerError(131, $"The size ({len}) given to the type '{n}' exceeds the maximum allowed for any data type (8000).");
                break;
            case "nchar" or "nvarchar":
                if (max && n == "nchar") throw new SqlServerError(2716, "Column, parameter, or variable #1: Cannot specify a column width on data type nchar.");
                var chars = max ? -1 : A(0, 1);
                if (chars == 0 || chars > 4000) throw new SqlServerError(2717, $"The size ({chars}) given to the parameter '{name}' exceeds the maximum allowed (4000).");
                len = (short)(max ? -1 : chars * 2);
                break;
            case "decimal" or "numeric":
                prec = (byte)A(0, 18);
                scale = (byte)A(1, 0);
                if (prec < 1 || prec > 38 || scale > prec) throw new SqlServerError(2750, $"Column or parameter #1: Specified column precision {prec} is greater than the maximum precision of 38.");
                len = prec <= 9 ? (short)5 : prec <= 19 ? (short)9 : prec <= 28 ? (short)13 : (short)17;
                break;
            case "float":
                if (A(0, 53) <= 24) { n = "real"; id = 59; len = 4; prec = 24; }
                break;
            case "datetime2":
                scale = (byte)A(0, 7);
                if (scale > 7) throw new SqlServerError(1002, $"Specified scale {scale} is invalid for '{n}' data type.");
                prec = (byte)(19 + (scale == 0 ? 0 : scale + 1));
                len = (short)((scale <= 2 ? 3 : scale <= 4 ? 4 : 5) + 3);
                break;
        }
        var userType = n == "sysname" ? 256 : id;
        return new TypeInfo(n, id, userType, len, prec, scale);
    }

    /// <summary>The system type behind a catalog row (system_type_id, max_length, precision, scale).</summary>
    public static TypeInfo FromCatalog(byte systemTypeId, int userTypeId, short maxLength, byte precision, byte scale)
    {
        var name = userTypeId == 256 ? "sysname" : System.First(s => s.Id == systemTypeId && s.Name != "sysname").Name;
        return new TypeInfo(name, systemTypeId, userTypeId, maxLength, precision, scale);
    }

    /// <summary>The type as T-SQL writes it, e.g. nvarchar(50), decimal(10,2).</summary>
    public override string ToString() => Name switch
    {
        "char" or "varchar" or "binary" or "varbinary" => $"{Name}({(MaxLength == -1 ? "max" : MaxLength)})",
        "nchar" or "nvarchar" => $"{Name}({(MaxLength == -1 ? "max" : MaxLength / 2)})",
        "decimal" or "numeric" => $"{Name}({Precision},{Scale})",
        "datetime2" => $"{Name}({Scale})",
        _ => Name
    };

    /// <summary>The type that results and the TDS front end carry for this type.</summary>
    public ColumnType ToColumnType() => Name switch
    {
        "bit" => new(SqlType.Bit, 1),
        "tinyint" => new(SqlType.TinyInt, 1),
        "smallint" => new(SqlType.SmallInt, 2),
        "int" => new(SqlType.Int, 4),
        "bigint" => new(SqlType.BigInt, 8),
        "decimal" or "numeric" => new(SqlType.Decimal, MaxLength, Precision, Scale),
        "float" => new(SqlType.Float, 8),
        "real" => new(SqlType.Real, 4),
        "char" => new(SqlType.Char, MaxLength),
        "varchar" => new(SqlType.VarChar, MaxLength),
        "nchar" => new(SqlType.NChar, MaxLength),
        "nvarchar" or "sysname" => new(SqlType.NVarChar, MaxLength),
        "binary" => new(SqlType.Binary, MaxLength),
        "varbinary" => new(SqlType.VarBinary, MaxLength),
        "date" => new(SqlType.Date, 3),
        "datetime" => new(SqlType.DateTime, 8),
        "datetime2" => new(SqlType.DateTime2, 8, 0, Scale),
        "uniqueidentifier" => new(SqlType.UniqueIdentifier, 16),
        _ => throw Translator.Unsupported($"The {Name} type")
    };

    /// <summary>
    /// The declared type of a SQLite column holding this type: the result type written as one word
    /// (SQLite reports it back for every result column read from a table) with the nullability and
    /// identity flags, e.g. NVARCHAR_100_0_0_NULL. The words give SQLite the right affinity.
    /// </summary>
    public string DeclType(bool nullable, bool identity = false) => Encode(ToColumnType(), nullable, identity);

    public static string Encode(ColumnType t, bool nullable, bool identity = false) =>
        $"{t.Type.ToString().ToUpperInvariant()}_{(t.Length == -1 ? "MAX" : t.Length.ToString(Inv))}_{t.Precision}_{t.Scale}"
        + (nullable ? "_NULL" : "") + (identity ? "_ID" : "");

    /// <summary>Reads a declared type written by <see cref="Encode"/>; null for anything else.</summary>
    public static (ColumnType Type, bool Nullable, bool Identity)? Decode(string? decl)
    {
        if (decl == null) return null;
        var p = decl.Split('_');
        if (p.Length < 4 || !Enum.TryParse<SqlType>(p[0], true, out var type)) return null;
        var len = p[1] == "MAX" ? -1 : int.Parse(p[1], Inv);
        return (new ColumnType(type, len, byte.Parse(p[2], Inv), byte.Parse(p[3], Inv)), p.Contains("NULL"), p.Contains("ID"));
    }

    /// <summary>The SQLite collation of a column of this type: case-insensitive text, dates compared as dates.</summary>
    public string? Collation => IsText || Name == "uniqueidentifier" ? "CI" : IsDate ? "DT" : null;

    /// <summary>Bytes a value of a fixed-length type takes in a row.</summary>
    public int FixedSize => Name switch
    {
        "date" => 3, "datetime2" => 8,
        _ => Math.Max((int)MaxLength, 1)
    };

    // ---- values ----

    /// <summary>The SQLite form in which a value of this type is stored (and compared).</summary>
    public object ToStorage(object? value, string column)
    {
        if (value is null or DBNull) return DBNull.Value;
        try
        {
            switch (Name)
            {
                case "bit":
                    return value switch
                    {
                        bool b => b ? 1L : 0L,
                        string s => s.Trim().ToUpperInvariant() switch { "TRUE" or "1" => 1L, "FALSE" or "0" => 0L, _ => throw Conversion(value) },
                        _ => Convert.ToDouble(value, Inv) != 0 ? 1L : 0L
                    };
                case "tinyint" or "smallint" or "int" or "bigint":
                    {
                        var d = value switch
                        {
                            string s => decimal.Parse(s.Trim(), NumberStyles.Float, Inv),
                            bool b => b ? 1m : 0m,
                            double f => (decimal)Math.Truncate(f),
                            float f => (decimal)Math.Truncate(f),
                            _ => Math.Truncate(Convert.ToDecimal(value, Inv))
                        };
                        if (value is string && d != Math.Truncate(d)) throw Conversion(value);
                        var (lo, hi) = Name switch { "tinyint" => (0m, 255m), "smallint" => (-32768m, 32767m), "int" => (int.MinValue, (decimal)int.MaxValue), _ => (long.MinValue, (decimal)long.MaxValue) };
                        if (d < lo || d > hi) throw new SqlServerError(8115, $"Arithmetic overflow error converting expression to data type {Name}.");
                        return (long)d;
                    }
                case "decimal" or "numeric":
                    {
                        var d = value switch
                        {
                            string s => decimal.Parse(s.Trim(), NumberStyles.Float, Inv),
                            bool b => b ? 1m : 0m,
                            double f => (decimal)f,
                            float f => (decimal)f,
                            _ => Convert.ToDecimal(value, Inv)
                        };
                        d = Math.Round(d, Scale, MidpointRounding.AwayFromZero);
                        if (Math.Abs(d) >= Pow10(Precision - Scale)) throw new SqlServerError(8115, $"Arithmetic overflow error converting {(value is string ? "varchar" : "numeric")} to data type numeric.");
                        return d == Math.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (decimal)(double)d == d ? (double)d : d.ToString(Inv);
                    }
                case "float" or "real":
                    return value is string fs ? double.Parse(fs.Trim(), NumberStyles.Float, Inv) : Convert.ToDouble(value, Inv);
                // Values are stored without checking them against MaxLength, unlike SQL Server,
                // which by default rejects an insert of text or binary data longer than the
                // column; char and nchar are padded only when read back.
                case "char" or "varchar" or "nchar" or "nvarchar" or "sysname":
                    return value switch
                    {
                        string s => s,
                        byte[] b => Encoding.UTF8.GetString(b),
                        DateTime dt => dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fffffff", Inv),
                        Guid g => g.ToString("D").ToUpperInvariant(),
                        bool b => b ? "1" : "0",
                        double f => f.ToString("R", Inv),
                        IFormattable f => f.ToString(null, Inv),
                        _ => value.ToString()!
                    };
                case "binary" or "varbinary":
                    return value switch
                    {
                        byte[] b => b,
                        string s => Encoding.UTF8.GetBytes(s),
                        Guid g => g.ToByteArray(),
                        long l => BitConverter.GetBytes(l).Reverse().ToArray(),
                        _ => throw Conversion(value)
                    };
                case "uniqueidentifier":
                    return value switch
                    {
                        Guid g => g.ToString("D").ToUpperInvariant(),
                        byte[] { Length: 16 } b => new Guid(b).ToString("D").ToUpperInvariant(),
                        string s when Guid.TryParse(s.Trim(), out var g) => g.ToString("D").ToUpperInvariant(),
                        string => throw new SqlServerError(8169, "Conversion failed when converting from a character string to uniqueidentifier."),
                        _ => throw Conversion(value)
                    };
                case "date" or "datetime" or "datetime2":
                    {
                        // Only DateTime and text values are accepted here; SQL Server also
                        // converts a number to datetime, as days counted from 1900-01-01.
                        var dt = value switch { DateTime d => d, string s => ParseDate(s), _ => throw Conversion(value) };
                        return FormatDate(Name, dt);
                    }
                default: throw Translator.Unsupported($"The {Name} type");
            }
        }
        catch (SqlServerError) { throw; }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw Conversion(value);
        }
    }

    private SqlServerError Conversion(object value)
    {
        if (IsDate) return new SqlServerError(241, "Conversion failed when converting date and/or time from character string.");
        var from = value is string ? "varchar" : value is byte[] ? "varbinary" : "numeric";
        return value is string s
            ? new SqlServerError(245, $"Conversion failed when converting the {from} value '{s}' to data type {Name}.")
            : new SqlServerError(529, $"Explicit conversion from data type {from} to {Name} is not allowed.");
    }

    private static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    /// <summary>
    /// datetime keeps all seven fraction digits and has no lower bound here, unlike SQL Server,
    /// which rounds datetime to .000, .003 or .007 seconds and rejects years before 1753.
    /// </summary>
    public static string FormatDate(string typeName, DateTime dt) =>
        typeName == "date" ? dt.ToString("yyyy-MM-dd", Inv) : dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);

    private static readonly string[] DateFormats =
        ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "HH:mm:ss.FFFFFFF", "HH:mm"];

    /// <summary>Parses a date/time text as SQL Server reads literals; throws FormatException otherwise.</summary>
    public static DateTime ParseDate(string s)
    {
        s = s.Trim();
        if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var d)) return d;
        return DateTime.Parse(s, Inv, DateTimeStyles.AllowWhiteSpaces);
    }

    /// <summary>The CLR value of the contracts for a stored SQLite value read as the given result type.</summary>
    public static object? FromStorage(object? v, ColumnType t)
    {
        if (v is null or DBNull) return null;
        try
        {
            switch (t.Type)
            {
                case SqlType.Bit: return v is string s ? s.Trim() is "1" or "true" or "True" : Convert.ToDouble(v, Inv) != 0;
                case SqlType.TinyInt: return checked((byte)IntValue(v));
                case SqlType.SmallInt: return checked((short)IntValue(v));
                case SqlType.Int: return checked((int)IntValue(v));
                case SqlType.BigInt: return IntValue(v);
                case SqlType.Decimal:
                    var d = v is string ds ? decimal.Parse(ds, NumberStyles.Float, Inv) : v is double f ? (decimal)f : Convert.ToDecimal(v, Inv);
                    return Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
                case SqlType.Float: return v is string fs ? double.Parse(fs, NumberStyles.Float, Inv) : Convert.ToDouble(v, Inv);
                case SqlType.Real: return v is string rs ? float.Parse(rs, NumberStyles.Float, Inv) : Convert.ToSingle(v, Inv);
                case SqlType.Char or SqlType.VarChar or SqlType.NChar or SqlType.NVarChar:
                    var text = v switch { string str => str, byte[] b => Encoding.UTF8.GetString(b), double dbl => dbl.ToString("R", Inv), _ => Convert.ToString(v, Inv)! };
                    var chars = t.Type == SqlType.Char ? t.Length : t.Type == SqlType.NChar ? t.Length / 2 : 0;
                    return chars > 0 && text.Length < chars ? text.PadRight(chars) : text;
                case SqlType.Binary or SqlType.VarBinary:
                    var bytes = v switch { byte[] b => b, string str => Encoding.UTF8.GetBytes(str), long l => BitConverter.GetBytes(l).Reverse().ToArray(), _ => throw new InvalidCastException() };
                    if (t.Type == SqlType.Binary && t.Length > 0 && bytes.Length != t.Length) Array.Resize(ref bytes, t.Length);
                    return bytes;
                case SqlType.Date: return ParseDate(Convert.ToString(v, Inv)!).Date;
                case SqlType.DateTime or SqlType.DateTime2: return ParseDate(Convert.ToString(v, Inv)!);
                case SqlType.UniqueIdentifier: return v is byte[] g ? new Guid(g) : Guid.Parse(Convert.ToString(v, Inv)!);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlServerError(245, $"Conversion failed when converting the value '{v}' to data type {t.Type.ToString().ToLowerInvariant()}.");
        }
        return v;
    }

    private static long IntValue(object v) => v switch
    {
        long l => l,
        double d => (long)Math.Truncate(d),
        string s => long.Parse(s.Trim(), Inv),
        _ => Convert.ToInt64(v, Inv)
    };

    /// <summary>The SQLite form of a parameter value sent by the client.</summary>
    public static object ParameterStorage(SqlParam p) => p.Value switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => d == Math.Truncate(d) && Math.Abs(d) < long.MaxValue ? (long)d : (decimal)(double)d == d ? (double)d : d.ToString(Inv),
        float f => (double)f,
        DateTime dt => FormatDate(p.Type.Type == SqlType.Date ? "date" : "datetime2", dt),
        Guid g => g.ToString("D").ToUpperInvariant(),
        byte or short or int => Convert.ToInt64(p.Value, Inv),
        var v => v
    };
}
