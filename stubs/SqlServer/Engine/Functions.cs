// Part of a stand-in for Microsoft SQL Server (not the real product): T-SQL built-in functions
// registered on each SQLite connection.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Functions
    {
        /// <summary>A function raises a T-SQL error by throwing with this prefix; the session maps it back.</summary>
        public const string ErrorPrefix = "T-SQL ";

        static Exception Fail(int number, string message) => new InvalidOperationException($"{ErrorPrefix}{number}: {message}");

        static bool IsNull(object? o) => o == null || o is DBNull;
        static string? AsString(object? o) => IsNull(o) ? null : o switch
        {
            string s => s,
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => Types.FloatToString(d),
            byte[] b => Encoding.UTF8.GetString(b),
            _ => o!.ToString()
        };
        static long? AsLong(object? o) => IsNull(o) ? null : o switch
        {
            long l => l,
            double d => (long)d,
            string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
            string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => (long)d,
            _ => throw Fail(245, $"Conversion failed when converting the value '{o}' to data type int.")
        };
        static DateTime? AsDate(object? o)
        {
            if (IsNull(o)) return null;
            var s = AsString(o)!;
            if (Types.TryParseDate(s, out var d)) return d;
            throw Fail(241, "Conversion failed when converting date and/or time from character string.");
        }

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("getdate", () => Types.FormatDate(DateTime.Now));
            c.CreateFunction("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant());
            c.CreateFunction("dateadd", (object? part, object? n, object? d) => DateAdd(AsString(part)!, AsLong(n), AsDate(d)), true);
            c.CreateFunction("datediff", (object? part, object? a, object? b) => DateDiff(AsString(part)!, AsDate(a), AsDate(b)), true);
            c.CreateFunction("charindex", (object? sub, object? s) => CharIndex(AsString(sub), AsString(s), 1), true);
            c.CreateFunction("charindex", (object? sub, object? s, object? start) => CharIndex(AsString(sub), AsString(s), AsLong(start) ?? 1), true);
            c.CreateFunction("reverse", (object? s) => AsString(s) is { } x ? new string(x.Reverse().ToArray()) : null, true);
            c.CreateFunction("len", (object? s) => AsString(s) is { } x ? (long?)x.TrimEnd(' ').Length : null, true);
            c.CreateFunction("tsql_left", (object? s, object? n) => Left(AsString(s), AsLong(n)), true);
            c.CreateFunction("tsql_right", (object? s, object? n) => Right(AsString(s), AsLong(n)), true);
            c.CreateFunction("tsql_substring", (object? s, object? start, object? n) => Substring(AsString(s), AsLong(start), AsLong(n)), true);
            c.CreateFunction("tsql_replace", (object? s, object? a, object? b) =>
                AsString(s) is not { } x || AsString(a) is not { } f || AsString(b) is not { } r ? null : f.Length == 0 ? x
                    : x.Replace(f, r, StringComparison.OrdinalIgnoreCase), true);
            c.CreateFunction("tsql_lower", (object? s) => AsString(s)?.ToLowerInvariant(), true);
            c.CreateFunction("tsql_split", (object? s, object? sep) => Split(AsString(s), AsString(sep)), true);
            c.CreateFunction("tsql_conv", (object? v, object? type) => Conv(v, AsString(type)!), true);
            c.CreateFunction("tsql_str", (object? v, object? len) => ToStr(v, AsLong(len) ?? -1), true);
        }

        static object Conv(object? v, string type)
        {
            try { return Types.Coerce(IsNull(v) ? null : v, Types.Parse(type)) ?? DBNull.Value; }
            catch (SqlError e) { throw Fail(e.Number, e.Message); }
        }

        /// <summary>
        /// Here STR only cuts the text down to the given length, and with no length it sets no
        /// limit; SQL Server's STR rounds a float into a right-justified field of 10 characters by
        /// default and returns asterisks when the number does not fit.
        /// </summary>
        static object? ToStr(object? v, long len)
        {
            var s = AsString(v);
            if (s == null) return null;
            return len > 0 && s.Length > len ? s[..(int)len] : s;
        }

        static string? Split(string? s, string? sep)
        {
            if (s == null) return "[]";
            if (string.IsNullOrEmpty(sep)) throw Fail(214, "Procedure expects parameter 'separator' of type 'nchar(1)/nvarchar(1)'.");
            var sb = new StringBuilder("[");
            // Only the first character of the separator is used, and the parts come back as one
            // JSON array string rather than rows; SQL Server's STRING_SPLIT is table-valued and
            // raises error 214 for a separator longer than one character.
            foreach (var part in s.Split(sep[0]))
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append(System.Text.Json.JsonSerializer.Serialize(part));
            }
            return sb.Append(']').ToString();
        }

        static long? CharIndex(string? sub, string? s, long start)
        {
            if (sub == null || s == null) return null;
            if (sub.Length == 0) return 0;
            int from = (int)Math.Max(0, start - 1);
            if (from >= s.Length) return 0;
            return s.IndexOf(sub, from, StringComparison.OrdinalIgnoreCase) + 1;
        }

        static string? Left(string? s, long? n)
        {
            if (s == null || n == null) return null;
            if (n < 0) throw Fail(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
            return n >= s.Length ? s : s[..(int)n];
        }

        static string? Right(string? s, long? n)
        {
            if (s == null || n == null) return null;
            if (n < 0) throw Fail(536, "Invalid length parameter passed to the RIGHT function.");
            return n >= s.Length ? s : s[^(int)n..];
        }

        static string? Substring(string? s, long? start, long? n)
        {
            if (s == null || start == null || n == null) return null;
            if (n < 0) throw Fail(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
            long from = start.Value - 1, to = from + n.Value; // [from, to)
            from = Math.Max(0, from);
            to = Math.Min(s.Length, to);
            return to <= from ? "" : s[(int)from..(int)to];
        }

        /// <summary>
        /// microsecond and nanosecond (mcs, ns) fall through to error 155 here, though SQL Server's
        /// DATEADD and DATEDIFF accept both.
        /// </summary>
        static string DatePartName(string p) => p.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
            "dayofyear" or "dy" or "y" => "dayofyear", "day" or "dd" or "d" => "day", "week" or "wk" or "ww" => "week",
            "weekday" or "dw" or "w" => "weekday", "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second", "millisecond" or "ms" => "millisecond",
            var x => throw Fail(155, $"'{x}' is not a recognized datepart option.")
        };

        static string? DateAdd(string part, long? n, DateTime? d)
        {
            if (n == null || d == null) return null;
            var v = d.Value;
            int k = (int)n.Value;
            v = DatePartName(part) switch
            {
                "year" => v.AddYears(k), "quarter" => v.AddMonths(3 * k), "month" => v.AddMonths(k),
                "day" or "dayofyear" or "weekday" => v.AddDays(k), "week" => v.AddDays(7 * k), "hour" => v.AddHours(k),
                "minute" => v.AddMinutes(k), "second" => v.AddSeconds(k), _ => v.AddMilliseconds(k)
            };
            return Types.FormatDate(v);
        }

        static long? DateDiff(string part, DateTime? a, DateTime? b)
        {
            if (a == null || b == null) return null;
            DateTime x = a.Value, y = b.Value;
            long Trunc(DateTime t, long unit) => t.Ticks / unit;
            // The count is a 64-bit value with no overflow check; SQL Server's DATEDIFF returns
            // int and raises error 535 when the count is too large for it.
            return DatePartName(part) switch
            {
                "year" => y.Year - x.Year,
                "quarter" => (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3,
                "month" => (y.Year - x.Year) * 12 + y.Month - x.Month,
                "day" or "dayofyear" or "weekday" => Trunc(y, TimeSpan.TicksPerDay) - Trunc(x, TimeSpan.TicksPerDay),
                "week" => (Trunc(y, TimeSpan.TicksPerDay) - (long)y.DayOfWeek) / 7 - (Trunc(x, TimeSpan.TicksPerDay) - (long)x.DayOfWeek) / 7,
                "hour" => Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour),
                "minute" => Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute),
                "second" => Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond),
                _ => Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)
            };
        }
    }
}
