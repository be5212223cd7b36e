// Part of a stand-in for Microsoft SQL Server (not the real product): T-SQL types, storage form
// in SQLite and conversions to the CLR values the TDS front end sends.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>An error as SQL Server would raise it.</summary>
    public sealed class SqlError(int number, string message, byte @class = 16) : Exception(message)
    {
        public int Number { get; } = number;
        public byte Class { get; } = @class;
    }

    /// <summary>
    /// Storage conventions: integers and bit as INTEGER (bit 0/1), float/decimal as REAL, strings as
    /// TEXT, uniqueidentifier as upper-case TEXT, dates as TEXT 'yyyy-MM-dd HH:mm:ss.fff' (sortable),
    /// datetimeoffset with ' +hh:mm' appended, binaries as BLOB.
    /// </summary>
    static class Types
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static bool IsString(SqlKind k) =>
            k is SqlKind.NVarChar or SqlKind.VarChar or SqlKind.NChar or SqlKind.Char or SqlKind.NText or SqlKind.Text;
        public static bool IsTextual(SqlType? t) => t != null && (IsString(t.Kind) || t.Kind == SqlKind.UniqueIdentifier);
        public static bool IsInteger(SqlKind k) => k is SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt or SqlKind.Bit;
        public static bool IsNumeric(SqlKind k) => IsInteger(k) || k is SqlKind.Float or SqlKind.Real or SqlKind.Decimal or SqlKind.Money;
        public static bool IsDate(SqlKind k) =>
            k is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.Date or SqlKind.SmallDateTime or SqlKind.DateTimeOffset;
        public static bool IsUnicode(SqlKind k) => k is SqlKind.NVarChar or SqlKind.NChar or SqlKind.NText;

        // SQL Server data type precedence (higher wins), for CASE/UNION/ISNULL-style unification.
        static int Precedence(SqlKind k) => k switch
        {
            SqlKind.DateTimeOffset => 30, SqlKind.DateTime2 => 29, SqlKind.DateTime => 28, SqlKind.SmallDateTime => 27,
            SqlKind.Date => 26, SqlKind.Time => 25, SqlKind.Float => 24, SqlKind.Real => 23, SqlKind.Decimal => 22,
            SqlKind.Money => 21, SqlKind.BigInt => 20, SqlKind.Int => 19, SqlKind.SmallInt => 18, SqlKind.TinyInt => 17,
            SqlKind.Bit => 16, SqlKind.NText => 15, SqlKind.Text => 14, SqlKind.UniqueIdentifier => 12,
            SqlKind.NVarChar => 11, SqlKind.NChar => 10, SqlKind.VarChar => 9, SqlKind.Char => 8,
            SqlKind.VarBinary => 7, SqlKind.Binary => 6, _ => 0
        };

        /// <summary>The result type of combining two values (null = untyped NULL).</summary>
        public static SqlType? Unify(SqlType? a, SqlType? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            if (IsString(a.Kind) && IsString(b.Kind))
            {
                var kind = IsUnicode(a.Kind) || IsUnicode(b.Kind) ? SqlKind.NVarChar : SqlKind.VarChar;
                if (a.Kind is SqlKind.NText or SqlKind.Text || b.Kind is SqlKind.NText or SqlKind.Text)
                    kind = IsUnicode(kind) ? SqlKind.NText : SqlKind.Text;
                int len = a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length);
                return new SqlType(kind, len);
            }
            return Precedence(a.Kind) >= Precedence(b.Kind) ? a : b;
        }

        public static SqlType StringType(bool unicode, int len) =>
            new(unicode ? SqlKind.NVarChar : SqlKind.VarChar, len < 0 || len > (unicode ? 4000 : 8000) ? -1 : Math.Max(len, 1));

        // ---- type names ----

        public static SqlType FromReference(DataTypeReference r)
        {
            if (r is SqlDataTypeReference s)
            {
                int TypeParameter(int i, int def) => s.Parameters.Count > i
                    ? (s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value, Invariant)) : def;
                // Here smallmoney becomes money, so its narrower range is lost, and sql_variant
                // becomes nvarchar(max), so values lose the base type that SQL Server keeps inside
                // a sql_variant.
                return s.SqlDataTypeOption switch
                {
                    SqlDataTypeOption.Int => SqlType.Int,
                    SqlDataTypeOption.BigInt => SqlType.BigInt,
                    SqlDataTypeOption.SmallInt => new(SqlKind.SmallInt),
                    SqlDataTypeOption.TinyInt => new(SqlKind.TinyInt),
                    SqlDataTypeOption.Bit => SqlType.Bit,
                    SqlDataTypeOption.Float => SqlType.Float,
                    SqlDataTypeOption.Real => new(SqlKind.Real),
                    SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric =>
                        new(SqlKind.Decimal, 0, (byte)TypeParameter(0, 18), (byte)TypeParameter(1, 0)),
                    SqlDataTypeOption.Money or SqlDataTypeOption.SmallMoney => new(SqlKind.Money),
                    SqlDataTypeOption.NVarChar => new(SqlKind.NVarChar, TypeParameter(0, 1)),
                    SqlDataTypeOption.VarChar => new(SqlKind.VarChar, TypeParameter(0, 1)),
                    SqlDataTypeOption.NChar => new(SqlKind.NChar, TypeParameter(0, 1)),
                    SqlDataTypeOption.Char => new(SqlKind.Char, TypeParameter(0, 1)),
                    SqlDataTypeOption.NText => new(SqlKind.NText, -1),
                    SqlDataTypeOption.Text => new(SqlKind.Text, -1),
                    SqlDataTypeOption.DateTime => SqlType.DateTime,
                    SqlDataTypeOption.DateTime2 => new(SqlKind.DateTime2),
                    SqlDataTypeOption.Date => new(SqlKind.Date),
                    SqlDataTypeOption.Time => new(SqlKind.Time),
                    SqlDataTypeOption.SmallDateTime => new(SqlKind.SmallDateTime),
                    SqlDataTypeOption.DateTimeOffset => new(SqlKind.DateTimeOffset),
                    SqlDataTypeOption.UniqueIdentifier => SqlType.UniqueIdentifier,
                    SqlDataTypeOption.VarBinary => new(SqlKind.VarBinary, TypeParameter(0, 1)),
                    SqlDataTypeOption.Binary => new(SqlKind.Binary, TypeParameter(0, 1)),
                    SqlDataTypeOption.Image => new(SqlKind.VarBinary, -1),
                    SqlDataTypeOption.Rowversion or SqlDataTypeOption.Timestamp => new(SqlKind.Binary, 8),
                    SqlDataTypeOption.Sql_Variant => SqlType.NVarCharMax,
                    _ => throw new SqlError(243, $"Type {s.SqlDataTypeOption} is not a defined system type.")
                };
            }
            var name = r.Name.BaseIdentifier.Value.ToLowerInvariant();
            return name == "sysname" ? new SqlType(SqlKind.NVarChar, 128) : Parse(name);
        }

        /// <summary>Parses a type name such as "nvarchar(450)", "decimal(18,2)", "int".</summary>
        public static SqlType Parse(string text)
        {
            var t = text.Trim().ToLowerInvariant();
            string name = t;
            string[] args = [];
            int p = t.IndexOf('(');
            if (p >= 0)
            {
                name = t[..p].Trim();
                args = t[(p + 1)..].TrimEnd(')', ' ').Split(',', StringSplitOptions.TrimEntries);
            }
            int TypeArgument(int i, int def) => args.Length > i ? (args[i] == "max" ? -1 : int.Parse(args[i], Invariant)) : def;
            return name switch
            {
                "int" => SqlType.Int, "bigint" => SqlType.BigInt, "smallint" => new(SqlKind.SmallInt), "tinyint" => new(SqlKind.TinyInt),
                "bit" => SqlType.Bit, "float" => SqlType.Float, "real" => new(SqlKind.Real),
                "decimal" or "numeric" => new(SqlKind.Decimal, 0, (byte)TypeArgument(0, 18), (byte)TypeArgument(1, 0)),
                "money" or "smallmoney" => new(SqlKind.Money),
                "nvarchar" => new(SqlKind.NVarChar, TypeArgument(0, 1)), "varchar" => new(SqlKind.VarChar, TypeArgument(0, 1)),
                "nchar" => new(SqlKind.NChar, TypeArgument(0, 1)), "char" => new(SqlKind.Char, TypeArgument(0, 1)),
                "ntext" => new(SqlKind.NText, -1), "text" => new(SqlKind.Text, -1), "sysname" => new(SqlKind.NVarChar, 128),
                "datetime" => SqlType.DateTime, "datetime2" => new(SqlKind.DateTime2), "date" => new(SqlKind.Date),
                "time" => new(SqlKind.Time), "smalldatetime" => new(SqlKind.SmallDateTime), "datetimeoffset" => new(SqlKind.DateTimeOffset),
                "uniqueidentifier" => SqlType.UniqueIdentifier,
                "varbinary" => new(SqlKind.VarBinary, TypeArgument(0, 1)), "binary" => new(SqlKind.Binary, TypeArgument(0, 1)), "image" =>
                    new(SqlKind.VarBinary, -1),
                "sql_variant" => SqlType.NVarCharMax,
                _ => throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {name}.")
            };
        }

        public static string Format(SqlType t)
        {
            var n = t.Kind.ToString().ToLowerInvariant();
            return t.Kind switch
            {
                SqlKind.NVarChar or SqlKind.VarChar or SqlKind.NChar or SqlKind.Char or SqlKind.VarBinary or SqlKind.Binary
                    => $"{n}({(t.Length < 0 ? "max" : t.Length.ToString(Invariant))})",
                SqlKind.Decimal => $"decimal({t.Precision},{t.Scale})",
                _ => n
            };
        }

        /// <summary>The column type used in the SQLite table (affinity and collation).</summary>
        public static string SqliteDecl(SqlType t) =>
            IsInteger(t.Kind) ? "INTEGER" :
            t.Kind is SqlKind.Float or SqlKind.Real or SqlKind.Decimal or SqlKind.Money ? "REAL" :
            t.Kind is SqlKind.VarBinary or SqlKind.Binary ? "BLOB" :
            IsString(t.Kind) || t.Kind == SqlKind.UniqueIdentifier ? "TEXT COLLATE NOCASE" : "TEXT";

        // ---- values ----

        public static string FormatDate(DateTime d) => d.ToString(DateFormat, Invariant);

        static readonly string[] DateFormats =
        [
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd",
            "yyyyMMdd", "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss.FFFFFFF"
        ];

        public static bool TryParseDate(string s, out DateTime d)
        {
            s = s.Trim();
            // datetimeoffset text: drop the offset part for datetime targets
            if (s.Length > 6 && (s[^6] == '+' || s[^6] == '-') && s[^3] == ':' && s.Length >= 16) s = s[..^6].TrimEnd();
            if (s.EndsWith('Z')) s = s[..^1];
            return DateTime.TryParseExact(s, DateFormats, Invariant, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, Invariant, DateTimeStyles.None, out d);
        }

        /// <summary>A CLR value from the client (RPC parameter) in storage form.</summary>
        public static object? ToStorage(object? v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(v, Invariant),
            ulong u => (long)u,
            float f => (double)f,
            double d => d,
            decimal m => (double)m,
            DateTime dt => FormatDate(dt),
            DateTimeOffset o => o.ToString(DateFormat + " zzz", Invariant),
            TimeSpan ts => ts.ToString(@"hh\:mm\:ss\.fffffff", Invariant),
            Guid g => g.ToString("D").ToUpperInvariant(),
            byte[] b => b,
            char c => c.ToString(),
            char[] cs => new string(cs),
            _ => Convert.ToString(v, Invariant)
        };

        static SqlError ConversionError(object v, SqlType t) => v is string s
            ? (t.Kind == SqlKind.UniqueIdentifier
                ? new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.")
              : IsDate(t.Kind) ? new SqlError(241, "Conversion failed when converting date and/or time from character string.")
              : new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {Format(t)}."))
            : new SqlError(8114, $"Error converting data type to {Format(t)}.");

        static bool TryParseNumber(string s, out double d) => double.TryParse(s.Trim(), NumberStyles.Float, Invariant, out d);

        /// <summary>Converts a storage value to the storage form of type t (assignment to a variable or parameter).</summary>
        public static object? Coerce(object? v, SqlType t)
        {
            if (v == null || v is DBNull) return null;
            switch (t.Kind)
            {
                case SqlKind.Bit:
                    return v switch
                    {
                        long l => l != 0 ? 1L : 0L,
                        double d => d != 0 ? 1L : 0L,
                        string s when s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) => 1L,
                        string s when s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) => 0L,
                        string s when TryParseNumber(s, out var d) => d != 0 ? 1L : 0L,
                        _ => throw ConversionError(v, t)
                    };
                // Integer targets get no range check in this stub: a value too large for smallint,
                // tinyint or int passes through as a long, whereas SQL Server raises an arithmetic
                // overflow error on such an assignment; only ToClr checks the range later.
                case SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt:
                    return v switch
                    {
                        long l => l,
                        double d => (long)Math.Truncate(d),
                        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Invariant, out var l) => l,
                        byte[] b when b.Length <= 8 => b.Aggregate(0L, (a, x) => (a << 8) | x),
                        _ => throw ConversionError(v, t)
                    };
                case SqlKind.Float or SqlKind.Real or SqlKind.Decimal or SqlKind.Money:
                    {
                        double d = v switch
                        {
                            long l => l,
                            double x => x,
                            string s when TryParseNumber(s, out var x) => x,
                            _ => throw ConversionError(v, t)
                        };
                        // Decimal and money are held as double, so they round through binary
                        // floating point instead of SQL Server's exact scaled decimals. Real keeps
                        // full double precision here, while SQL Server narrows it to 4 bytes.
                        return t.Kind == SqlKind.Decimal ? Math.Round(d, t.Scale) : t.Kind == SqlKind.Money ? Math.Round(d, 4) : d;
                    }
                case SqlKind.UniqueIdentifier:
                    if (v is string g && Guid.TryParse(g.Trim(), out var guid)) return guid.ToString("D").ToUpperInvariant();
                    if (v is byte[] gb && gb.Length == 16) return new Guid(gb).ToString("D").ToUpperInvariant();
                    throw ConversionError(v, t);
                case SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime or SqlKind.Date:
                    {
                        if (v is not string s) throw ConversionError(v, t);
                        if (!TryParseDate(s, out var d)) throw ConversionError(v, t);
                        // Every date kind keeps milliseconds through DateFormat. SQL Server
                        // instead rounds datetime to .000/.003/.007 steps, rounds smalldatetime to
                        // the minute, and keeps datetime2 to 100 ns.
                        return FormatDate(t.Kind == SqlKind.Date ? d.Date : d);
                    }
                case SqlKind.DateTimeOffset:
                    {
                        if (v is not string s) throw ConversionError(v, t);
                        if (DateTimeOffset.TryParse(s, Invariant, DateTimeStyles.AssumeUniversal, out var o))
                            return o.ToString(DateFormat + " zzz", Invariant);
                        throw ConversionError(v, t);
                    }
                case SqlKind.Time:
                    // Any string is accepted for time without parsing, unlike SQL Server, which
                    // rejects text that is not a valid time.
                    return v is string ts ? ts : throw ConversionError(v, t);
                case SqlKind.VarBinary or SqlKind.Binary:
                    // Binary values keep their given length here, whereas SQL Server pads
                    // binary(n) with zero bytes and truncates longer input to n.
                    return v is byte[] ? v : v is string bs ? System.Text.Encoding.Unicode.GetBytes(bs) : throw ConversionError(v, t);
                default: // strings
                    {
                        string s = v switch { string x => x, long l => l.ToString(Invariant), double d => FloatToString(d), byte[] b =>
                            Convert.ToHexString(b), _ => v.ToString()! };
                        if (t.Length > 0 && s.Length > t.Length) s = s[..t.Length];
                        if (t.Kind is SqlKind.Char or SqlKind.NChar && t.Length > 0 && s.Length < t.Length) s = s.PadRight(t.Length);
                        return s;
                    }
            }
        }

        /// <summary>SQL Server's float to string conversion (style 0: at most 6 significant digits).</summary>
        public static string FloatToString(double d)
        {
            if (d == 0) return "0";
            var r = double.Parse(d.ToString("G6", Invariant), Invariant);
            int e = (int)Math.Floor(Math.Log10(Math.Abs(r)));
            if (e < -4 || e > 5)
            {
                var m = (r / Math.Pow(10, e)).ToString("0.#####", Invariant);
                return $"{m}e{(e < 0 ? "-" : "+")}{Math.Abs(e):000}";
            }
            return r.ToString("0.#####", Invariant);
        }

        /// <summary>A storage value as the CLR value of type t for the client.</summary>
        public static object? ToClr(object? v, SqlType t)
        {
            if (v == null || v is DBNull) return null;
            try
            {
                switch (t.Kind)
                {
                    case SqlKind.Int: return v is long li ? checked((int)li) : checked((int)(long)Coerce(v, t)!);
                    case SqlKind.BigInt: return (long)Coerce(v, t)!;
                    case SqlKind.SmallInt: return checked((short)(long)Coerce(v, t)!);
                    case SqlKind.TinyInt: return checked((byte)(long)Coerce(v, t)!);
                    case SqlKind.Bit: return (long)Coerce(v, t)! != 0;
                    case SqlKind.Float: return (double)Coerce(v, t)!;
                    case SqlKind.Real: return (float)(double)Coerce(v, t)!;
                    case SqlKind.Decimal or SqlKind.Money: return (decimal)(double)Coerce(v, t)!;
                    case SqlKind.UniqueIdentifier: return Guid.Parse((string)Coerce(v, t)!);
                    case SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime:
                        return DateTime.ParseExact((string)Coerce(v, t)!, DateFormat, Invariant);
                    case SqlKind.Date: return DateTime.ParseExact((string)Coerce(v, t)!, DateFormat, Invariant).Date;
                    case SqlKind.DateTimeOffset: return DateTimeOffset.Parse((string)Coerce(v, t)!, Invariant);
                    case SqlKind.Time: return TimeSpan.Parse(v.ToString()!, Invariant);
                    case SqlKind.VarBinary or SqlKind.Binary: return v is byte[] bb ? bb : Coerce(v, t);
                    default:
                        return v switch { string s => s, long l => l.ToString(Invariant), double d => FloatToString(d), byte[] b =>
                            Convert.ToHexString(b), _ => v.ToString() };
                }
            }
            catch (OverflowException) { throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {Format(t)}."); }
        }

        /// <summary>The type of a value when nothing else is known.</summary>
        public static SqlType OfValue(object? v) => v switch
        {
            long l => l is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt,
            double => SqlType.Float,
            byte[] => new SqlType(SqlKind.VarBinary, -1),
            _ => SqlType.NVarCharMax
        };
    }
}
