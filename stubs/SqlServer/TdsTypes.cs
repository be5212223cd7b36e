// Part of a stand-in for Microsoft SQL Server (not the real product): TDS byte buffers and the
// encoding of data types (TYPE_INFO and values) in both directions, after the [MS-TDS] specification.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TDS TYPE_INFO: type byte, max length (0xFFFF = PLP for USHORTLEN types), precision, scale.</summary>
    internal sealed record WireType(byte Type, int Len, byte Prec = 0, byte Scale = 0)
    {
        public bool Plp => Len == 0xFFFF && Type is TdsTypes.NVarChar or TdsTypes.BigVarChar or TdsTypes.BigVarBinary
            or TdsTypes.NChar or TdsTypes.BigChar or TdsTypes.BigBinary || Type == TdsTypes.Xml;
    }

    /// <summary>Growable little-endian output buffer for TDS tokens.</summary>
    internal sealed class TdsWriter
    {
        private byte[] _buf = new byte[8192];
        public int Length { get; set; }
        public byte[] Buffer => _buf;

        private Span<byte> Take(int n)
        {
            if (Length + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + n));
            var s = _buf.AsSpan(Length, n);
            Length += n;
            return s;
        }

        public void WriteByte(int v) => Take(1)[0] = (byte)v;
        public void WriteUInt16(int v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), (ushort)v);
        public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteUInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
        public void WriteInt64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), v);
        public void WriteUnsigned(long v, int bytes)
        {
            var s = Take(bytes);
            for (int i = 0; i < bytes; i++) s[i] = (byte)(v >> (8 * i));
        }
        public void Bytes(ReadOnlySpan<byte> b) => b.CopyTo(Take(b.Length));
        public void Utf16(string s) => Encoding.Unicode.GetBytes(s, Take(s.Length * 2));
        public void BVarChar(string s)
        {
            s = s.Length > 255 ? s[..255] : s;
            WriteByte(s.Length);
            Utf16(s);
        }
        public void USVarChar(string s)
        {
            s = s.Length > 65535 ? s[..65535] : s;
            WriteUInt16(s.Length);
            Utf16(s);
        }
        public void PatchU16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(at), (ushort)v);
        public void PatchU32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(at), v);

        /// <summary>Payload bytes per packet; the buffer's start is always at a packet boundary.</summary>
        public int PacketPayload { get; set; } = 4096 - 8;
        /// <summary>Bytes left in the packet the next byte will go into.</summary>
        public int PacketRoom() => PacketPayload - Length % PacketPayload;

        /// <summary>Removes the first n bytes (already sent).</summary>
        public void Consume(int n)
        {
            Array.Copy(_buf, n, _buf, 0, Length - n);
            Length -= n;
        }

        // ---- tokens ----
        public void Done(byte token, int status, int curCmd, long count)
        {
            WriteByte(token);
            WriteUInt16(status);
            WriteUInt16(curCmd);
            WriteInt64(count);
        }

        public void Message(byte token, int number, byte state, byte cls, string msg, string server, string proc, int line)
        {
            WriteByte(token);
            int at = Length;
            WriteUInt16(0);
            WriteInt32(number);
            WriteByte(state);
            WriteByte(cls);
            USVarChar(msg);
            BVarChar(server);
            BVarChar(proc);
            WriteInt32(line);
            PatchU16(at, Length - at - 2);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            WriteByte(0xE3);
            int at = Length;
            WriteUInt16(0);
            WriteByte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
            PatchU16(at, Length - at - 2);
        }

        public void EnvChangeBytes(byte type, ReadOnlySpan<byte> newValue, ReadOnlySpan<byte> oldValue)
        {
            WriteByte(0xE3);
            WriteUInt16(3 + newValue.Length + oldValue.Length);
            WriteByte(type);
            WriteByte(newValue.Length);
            Bytes(newValue);
            WriteByte(oldValue.Length);
            Bytes(oldValue);
        }
    }

    /// <summary>Little-endian reader over one whole TDS message.</summary>
    internal sealed class TdsReader(byte[] data)
    {
        public int Pos;
        public bool End => Pos >= data.Length;
        public byte Peek() => data[Pos];
        private ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || Pos + n > data.Length) throw new InvalidDataException("Truncated TDS message.");
            var s = data.AsSpan(Pos, n);
            Pos += n;
            return s;
        }
        public byte ReadByte() => Take(1)[0];
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public byte[] Bytes(int n) => Take(n).ToArray();
        public string Utf16(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
        public string BVarChar() => Utf16(ReadByte());
    }

    internal static class TdsTypes
    {
        // fixed-length types
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B,
            Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F;
        // BYTELEN types
        public const byte Guid = 0x24, IntN = 0x26, Decimal = 0x37, Numeric = 0x3F, BitN = 0x68, DecimalN = 0x6A,
            NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A,
            DateTimeOffsetN = 0x2B, Char = 0x2F, VarChar = 0x27, Binary = 0x2D, VarBinary = 0x25;
        // USHORTLEN / LONGLEN types
        public const byte BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7,
            NChar = 0xEF, Xml = 0xF1, Text = 0x23, Image = 0x22, NText = 0x63;

        /// <summary>Latin1_General_CI_AS: LCID 0x0409, ignore case/kana/width, sort id 0 (code page 1252).</summary>
        public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x00];

        private static readonly Encoding Ansi = GetAnsi();
        private static Encoding GetAnsi()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1252);
            }
            catch (Exception) { return Encoding.Latin1; }
        }

        private static readonly DateTime Base1900 = new(1900, 1, 1);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private static bool IsFixed(byte t) =>
            t is Null or Int1 or Bit or Int2 or Int4 or DateTim4 or Flt4 or Money or DateTime or Flt8 or Money4 or Int8;
        private static int FixedLen(byte t) => t switch
        {
            Null => 0, Int1 or Bit => 1, Int2 => 2, Int4 or DateTim4 or Flt4 or Money4 => 4, _ => 8,
        };

        // =====================================================================================
        // Incoming: RPC parameter TYPE_INFO and values
        // =====================================================================================

        public static WireType ReadTypeInfo(TdsReader r)
        {
            byte t = r.ReadByte();
            if (IsFixed(t)) return new WireType(t, FixedLen(t));
            switch (t)
            {
                case Guid or IntN or BitN or FltN or MoneyN or DateTimeN or Char or VarChar or Binary or VarBinary:
                    return new WireType(t, r.ReadByte());
                case Decimal or Numeric or DecimalN or NumericN:
                    return new WireType(t, r.ReadByte(), r.ReadByte(), r.ReadByte());
                case DateN:
                    return new WireType(t, 3);
                case TimeN or DateTime2N or DateTimeOffsetN:
                    return new WireType(t, 0, 0, r.ReadByte());
                case BigVarBinary or BigBinary:
                    return new WireType(t, r.ReadUInt16());
                case BigVarChar or BigChar or NVarChar or NChar:
                {
                    var w = new WireType(t, r.ReadUInt16());
                    r.Bytes(5); // collation
                    return w;
                }
                case Text or NText or Image:
                {
                    var w = new WireType(t, (int)r.ReadUInt32());
                    if (t != Image) r.Bytes(5);
                    return w;
                }
                case Xml:
                    // A typed xml parameter's schema collection name is read and ignored, so the
                    // value is never validated, unlike SQL Server, which checks typed XML against
                    // its schema collection.
                    if (r.ReadByte() != 0)
                    {
                        r.BVarChar();
                        r.BVarChar();
                        r.Utf16(r.ReadUInt16());
                    }
                    return new WireType(t, 0xFFFF);
                default:
                    // Type bytes outside this switch, such as sql_variant, table-valued parameters
                    // and CLR user-defined types, throw here, unlike SQL Server, which accepts
                    // them as RPC parameters.
                    throw new NotSupportedException($"TDS data type 0x{t:X2} is not supported by this SQL Server stand-in.");
            }
        }

        public static object? ReadValue(TdsReader r, WireType w)
        {
            byte[]? b;
            if (IsFixed(w.Type)) b = w.Len == 0 ? null : r.Bytes(w.Len);
            else if (w.Plp) b = ReadPlp(r);
            else if (w.Type is BigVarBinary or BigBinary or BigVarChar or BigChar or NVarChar or NChar)
            {
                int n = r.ReadUInt16();
                b = n == 0xFFFF ? null : r.Bytes(n);
            }
            else if (w.Type is Text or NText or Image)
            {
                uint n = r.ReadUInt32();
                b = n == 0xFFFFFFFF ? null : r.Bytes((int)n);
            }
            else
            {
                int n = r.ReadByte();
                b = n == 0 ? null : r.Bytes(n);
            }
            return b is null ? null : Decode(w, b);
        }

        private static byte[]? ReadPlp(TdsReader r)
        {
            ulong total = r.ReadUInt64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.Bytes((int)n));
            return ms.ToArray();
        }

        private static long LittleEndian(ReadOnlySpan<byte> b)
        {
            long v = 0;
            for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i];
            return v;
        }

        private static object Decode(WireType w, byte[] b)
        {
            switch (w.Type)
            {
                case Int1 or Int2 or Int4 or Int8 or IntN:
                    return b.Length switch
                    {
                        1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b),
                    };
                case Bit or BitN: return b[0] != 0;
                case Flt4 or Flt8 or FltN: return b.Length == 4 ? BitConverter.ToSingle(b) : (object)BitConverter.ToDouble(b);
                case Money or Money4 or MoneyN:
                    return b.Length == 4 ? BitConverter.ToInt32(b) / 10000m
                        : (object)((((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m);
                case DateTime or DateTim4 or DateTimeN:
                    if (b.Length == 4) return Base1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return Base1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                case Decimal or Numeric or DecimalN or NumericN:
                {
                    var mag = new BigInteger(b.AsSpan(1), isUnsigned: true);
                    return MakeDecimal(b[0] == 1 ? mag : -mag, w.Scale);
                }
                case DateN: return new System.DateTime(LittleEndian(b) * TimeSpan.TicksPerDay);
                case TimeN: return new TimeSpan(TimeTicks(b, w.Scale));
                case DateTime2N:
                    return new System.DateTime(LittleEndian(b.AsSpan(b.Length - 3)) * TimeSpan.TicksPerDay
                        + TimeTicks(b.AsSpan(0, b.Length - 3), w.Scale));
                case DateTimeOffsetN:
                {
                    int n = b.Length - 5;
                    var utc = new System.DateTime(LittleEndian(b.AsSpan(n, 3)) * TimeSpan.TicksPerDay + TimeTicks(b.AsSpan(0, n), w.Scale));
                    var off = TimeSpan.FromMinutes(BitConverter.ToInt16(b, n + 3));
                    return new DateTimeOffset(utc + off, off);
                }
                case Guid: return new System.Guid(b);
                case NVarChar or NChar or NText or Xml: return Encoding.Unicode.GetString(b);
                // Non-Unicode strings are always decoded with code page 1252 (or Latin-1). The
                // collation sent in TYPE_INFO was dropped in ReadTypeInfo, unlike SQL Server,
                // which uses the code page of that collation.
                case BigVarChar or BigChar or Text or VarChar or Char: return Ansi.GetString(b);
                default: return b;
            }
        }

        private static long TimeTicks(ReadOnlySpan<byte> b, byte scale)
        {
            long v = LittleEndian(b);
            for (int i = scale; i < 7; i++) v *= 10;
            return v;
        }

        private static object MakeDecimal(BigInteger scaled, int scale)
        {
            var abs = BigInteger.Abs(scaled);
            if (scale <= 28 && abs.GetBitLength() <= 96)
            {
                var bytes = new byte[12];
                abs.TryWriteBytes(bytes, out _, isUnsigned: true);
                return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), scaled.Sign < 0,
                    (byte)scale);
            }
            // Values beyond .NET decimal's range (more than 96 bits, or a scale above 28, such as
            // a 30-digit decimal(38)) come back as a double and lose digits, unlike SQL Server,
            // which keeps decimal(38) values exact.
            return (double)scaled / Math.Pow(10, scale);
        }

        /// <summary>The Contract type of a parameter's TYPE_INFO (lengths in characters for N-types, -1 for max).</summary>
        public static SqlType ToSqlType(WireType w) => w.Type switch
        {
            Int1 => new(SqlKind.TinyInt), Int2 => new(SqlKind.SmallInt), Int4 => SqlType.Int, Int8 => SqlType.BigInt,
            IntN => w.Len switch { 1 => new(SqlKind.TinyInt), 2 => new(SqlKind.SmallInt), 4 => SqlType.Int, _ => SqlType.BigInt },
            Bit or BitN => SqlType.Bit,
            Flt4 => new(SqlKind.Real), Flt8 => SqlType.Float, FltN => w.Len == 4 ? new(SqlKind.Real) : SqlType.Float,
            Money or Money4 or MoneyN => new(SqlKind.Money),
            DateTime => SqlType.DateTime, DateTim4 => new(SqlKind.SmallDateTime),
            DateTimeN => w.Len == 4 ? new(SqlKind.SmallDateTime) : SqlType.DateTime,
            Decimal or Numeric or DecimalN or NumericN => new(SqlKind.Decimal, 0, w.Prec, w.Scale),
            DateN => new(SqlKind.Date),
            TimeN => new(SqlKind.Time, 0, 0, w.Scale),
            DateTime2N => new(SqlKind.DateTime2, 0, 0, w.Scale),
            DateTimeOffsetN => new(SqlKind.DateTimeOffset, 0, 0, w.Scale),
            Guid => SqlType.UniqueIdentifier,
            NVarChar => new(SqlKind.NVarChar, w.Plp ? -1 : w.Len / 2),
            NChar => new(SqlKind.NChar, w.Len / 2),
            BigVarChar or VarChar => new(SqlKind.VarChar, w.Plp ? -1 : w.Len),
            BigChar or Char => new(SqlKind.Char, w.Len),
            NText or Xml => new(SqlKind.NText, -1),
            Text => new(SqlKind.Text, -1),
            BigVarBinary or VarBinary => new(SqlKind.VarBinary, w.Plp ? -1 : w.Len),
            BigBinary or Binary => new(SqlKind.Binary, w.Len),
            Image => new(SqlKind.VarBinary, -1),
            _ => new(SqlKind.NVarChar, 0),
        };

        // =====================================================================================
        // Outgoing: column / return value TYPE_INFO and values
        // =====================================================================================

        /// <summary>The wire type for a column of the given type; string and binary lengths grow (up to max) to fit the values.</summary>
        public static WireType ForColumn(SqlType t, IEnumerable<object?> values)
        {
            switch (t.Kind)
            {
                case SqlKind.Int: return new WireType(IntN, 4);
                case SqlKind.BigInt: return new WireType(IntN, 8);
                case SqlKind.SmallInt: return new WireType(IntN, 2);
                case SqlKind.TinyInt: return new WireType(IntN, 1);
                case SqlKind.Bit: return new WireType(BitN, 1);
                case SqlKind.Float: return new WireType(FltN, 8);
                case SqlKind.Real: return new WireType(FltN, 4);
                case SqlKind.Money: return new WireType(MoneyN, 8);
                case SqlKind.DateTime: return new WireType(DateTimeN, 8);
                case SqlKind.SmallDateTime: return new WireType(DateTimeN, 4);
                // Time, datetime2 and datetimeoffset columns always go out with scale 7, whatever
                // scale is declared, unlike SQL Server, which reports the column's declared scale
                // (datetime2(3) as scale 3).
                case SqlKind.DateTime2: return new WireType(DateTime2N, 0, 0, 7);
                case SqlKind.Date: return new WireType(DateN, 3);
                case SqlKind.Time: return new WireType(TimeN, 0, 0, 7);
                case SqlKind.DateTimeOffset: return new WireType(DateTimeOffsetN, 0, 0, 7);
                case SqlKind.UniqueIdentifier: return new WireType(Guid, 16);
                case SqlKind.Decimal:
                {
                    int prec = t.Precision, scale = t.Scale;
                    if (prec == 0)
                    {
                        prec = 38;
                        foreach (var v in values)
                            if (v is not null and not DBNull) scale = Math.Max(scale, ToDecimal(v).Scale);
                    }
                    prec = Math.Clamp(prec, 1, 38);
                    scale = Math.Clamp(scale, 0, prec);
                    return new WireType(DecimalN, prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17, (byte)prec, (byte)scale);
                }
                default:
                {
                    bool unicode = t.Kind is SqlKind.NVarChar or SqlKind.NChar or SqlKind.NText;
                    bool binary = t.Kind is SqlKind.VarBinary or SqlKind.Binary;
                    bool isFixed = t.Kind is SqlKind.NChar or SqlKind.Char or SqlKind.Binary && t.Length > 0;
                    byte varType = unicode ? NVarChar : binary ? BigVarBinary : BigVarChar;
                    byte fixType = unicode ? NChar : binary ? BigBinary : BigChar;
                    int decl = t.Length > 0 ? t.Length * (unicode ? 2 : 1) : 8000;
                    // A string or binary column widens to max when any value is longer than the
                    // declared length, and text or ntext go out as varchar(max) or nvarchar(max).
                    // SQL Server describes a column by its declared type and length, and sends
                    // text and ntext as TEXT and NTEXT types.
                    bool max = t.Length < 0 || t.Kind is SqlKind.NText or SqlKind.Text || decl > 8000;
                    if (!max)
                        foreach (var v in values)
                        {
                            if (v is null or DBNull) continue;
                            int n = binary ? ToBytes(v).Length : ToStr(v).Length * (unicode ? 2 : 1);
                            if (n > decl)
                            {
                                max = true;
                                break;
                            }
                        }
                    return max ? new WireType(varType, 0xFFFF) : new WireType(isFixed ? fixType : varType, decl);
                }
            }
        }

        public static void WriteTypeInfo(TdsWriter o, WireType w)
        {
            o.WriteByte(w.Type);
            switch (w.Type)
            {
                case DecimalN:
                    o.WriteByte(w.Len);
                    o.WriteByte(w.Prec);
                    o.WriteByte(w.Scale);
                    break;
                case DateN: break;
                case TimeN or DateTime2N or DateTimeOffsetN:
                    o.WriteByte(w.Scale);
                    break;
                case NVarChar or NChar or BigVarChar or BigChar:
                    o.WriteUInt16(w.Len);
                    // Every string column carries the fixed Latin1_General_CI_AS collation, unlike
                    // SQL Server, which sends each column's own collation.
                    o.Bytes(Collation);
                    break;
                case BigVarBinary or BigBinary:
                    o.WriteUInt16(w.Len);
                    break;
                default:
                    o.WriteByte(w.Len);
                    break;
            }
        }

        public static void WriteValue(TdsWriter o, WireType w, object? v)
        {
            if (v is null or DBNull)
            {
                if (w.Plp) o.WriteInt64(-1);
                else if (w.Type is NVarChar or NChar or BigVarChar or BigChar or BigVarBinary or BigBinary) o.WriteUInt16(0xFFFF);
                else o.WriteByte(0);
                return;
            }
            switch (w.Type)
            {
                case IntN:
                    o.WriteByte(w.Len);
                    switch (w.Len)
                    {
                        case 1:
                            o.WriteByte(checked((byte)ToLong(v)));
                            break;
                        case 2:
                            o.WriteUInt16(checked((short)ToLong(v)));
                            break;
                        case 4:
                            o.WriteInt32(checked((int)ToLong(v)));
                            break;
                        default:
                            o.WriteInt64(ToLong(v));
                            break;
                    }
                    break;
                case BitN:
                    o.WriteByte(1);
                    o.WriteByte(ToBool(v) ? 1 : 0);
                    break;
                case FltN:
                    o.WriteByte(w.Len);
                    if (w.Len == 4) o.WriteInt32(BitConverter.SingleToInt32Bits((float)ToDouble(v)));
                    else o.WriteInt64(BitConverter.DoubleToInt64Bits(ToDouble(v)));
                    break;
                case MoneyN:
                {
                    long m = (long)decimal.Round(ToDecimal(v) * 10000m);
                    o.WriteByte(8);
                    o.WriteInt32((int)(m >> 32));
                    o.WriteUInt32((uint)m);
                    break;
                }
                case DecimalN:
                    o.WriteByte(w.Len);
                    WriteDecimal(o, ToDecimal(v), w.Scale, w.Len - 1);
                    break;
                case DateTimeN:
                {
                    var dt = ToDateTime(v);
                    int days = (int)((dt.Date.Ticks - Base1900.Ticks) / TimeSpan.TicksPerDay);
                    if (w.Len == 4)
                    {
                        int minutes = (int)Math.Round(dt.TimeOfDay.TotalMinutes);
                        if (minutes >= 1440)
                        {
                            days++;
                            minutes = 0;
                        }
                        o.WriteByte(4);
                        o.WriteUInt16(days);
                        o.WriteUInt16(minutes);
                    }
                    else
                    {
                        long t300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        if (t300 >= 300L * 86400)
                        {
                            days++;
                            t300 = 0;
                        }
                        o.WriteByte(8);
                        o.WriteInt32(days);
                        o.WriteUInt32((uint)t300);
                    }
                    break;
                }
                case DateN:
                    o.WriteByte(3);
                    o.WriteUnsigned(ToDateTime(v).Ticks / TimeSpan.TicksPerDay, 3);
                    break;
                case TimeN:
                {
                    long ticks = ToTime(v).Ticks % TimeSpan.TicksPerDay;
                    if (ticks < 0) ticks += TimeSpan.TicksPerDay;
                    o.WriteByte(5);
                    o.WriteUnsigned(ticks, 5);
                    break;
                }
                case DateTime2N:
                {
                    var dt = ToDateTime(v);
                    o.WriteByte(8);
                    o.WriteUnsigned(dt.TimeOfDay.Ticks, 5);
                    o.WriteUnsigned(dt.Ticks / TimeSpan.TicksPerDay, 3);
                    break;
                }
                case DateTimeOffsetN:
                {
                    var dto = ToDateTimeOffset(v);
                    var utc = dto.UtcDateTime;
                    o.WriteByte(10);
                    o.WriteUnsigned(utc.TimeOfDay.Ticks, 5);
                    o.WriteUnsigned(utc.Ticks / TimeSpan.TicksPerDay, 3);
                    o.WriteUInt16((short)dto.Offset.TotalMinutes);
                    break;
                }
                case Guid:
                    o.WriteByte(16);
                    o.Bytes(ToGuid(v).ToByteArray());
                    break;
                case NVarChar or NChar:
                    WriteBytes(o, w, Encoding.Unicode.GetBytes(ToStr(v)), true);
                    break;
                case BigVarChar or BigChar:
                    WriteBytes(o, w, Ansi.GetBytes(ToStr(v)));
                    break;
                case BigVarBinary or BigBinary:
                    WriteBytes(o, w, ToBytes(v));
                    break;
                default: throw new NotSupportedException($"Cannot write TDS type 0x{w.Type:X2}.");
            }
        }

        private static void WriteBytes(TdsWriter o, WireType w, byte[] b, bool unicode = false)
        {
            if (!w.Plp)
            {
                o.WriteUInt16(b.Length);
                o.Bytes(b);
                return;
            }
            o.WriteInt64(b.Length);
            // PLP chunks end at packet boundaries (never a chunk's data across two packets, never a UTF-16
            // character split between packets): SqlClient's PLP reader can fail on such splits.
            for (int i = 0; i < b.Length;)
            {
                o.WriteUInt32(0);
                int at = o.Length - 4;
                int room = o.PacketRoom();
                int n = Math.Min(b.Length - i, unicode && room > 1 ? room & ~1 : room);
                o.PatchU32(at, (uint)n);
                o.Bytes(b.AsSpan(i, n));
                i += n;
            }
            o.WriteUInt32(0);
        }

        private static void WriteDecimal(TdsWriter o, decimal d, int scale, int bytes)
        {
            int[] bits = decimal.GetBits(d);
            int current = (bits[3] >> 16) & 0xFF;
            var mag = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0];
            if (scale >= current) mag *= BigInteger.Pow(10, scale - current);
            else
            {
                var div = BigInteger.Pow(10, current - scale);
                var q = BigInteger.DivRem(mag, div, out var rem);
                mag = rem * 2 >= div ? q + 1 : q;
            }
            var buf = new byte[bytes];
            if (!mag.TryWriteBytes(buf, out _, isUnsigned: true)) throw new OverflowException($"Value {d} does not fit the decimal column.");
            o.WriteByte(d < 0 && !mag.IsZero ? 0 : 1);
            o.Bytes(buf);
        }

        // ---- lenient conversions of engine values to the column's type ----

        private static long ToLong(object v) => v switch
        {
            bool b => b ? 1 : 0,
            string s => long.Parse(s.Trim(), NumberStyles.Integer, Invariant),
            double or float or decimal => (long)Math.Round(Convert.ToDecimal(v, Invariant)),
            _ => Convert.ToInt64(v, Invariant),
        };

        private static bool ToBool(object v) => v switch
        {
            bool b => b,
            string s => s.Trim() is "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => Convert.ToDouble(v, Invariant) != 0,
        };

        private static double ToDouble(object v) => v switch
        {
            bool b => b ? 1 : 0,
            string s => double.Parse(s, NumberStyles.Float, Invariant),
            _ => Convert.ToDouble(v, Invariant),
        };

        private static decimal ToDecimal(object v) => v switch
        {
            decimal d => d,
            bool b => b ? 1 : 0,
            string s => decimal.Parse(s, NumberStyles.Float, Invariant),
            _ => Convert.ToDecimal(v, Invariant),
        };

        private static System.DateTime ToDateTime(object v) => v switch
        {
            System.DateTime d => d,
            DateTimeOffset d => d.DateTime,
            string s => System.DateTime.Parse(s, Invariant, DateTimeStyles.RoundtripKind),
            _ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to a date/time value."),
        };

        private static DateTimeOffset ToDateTimeOffset(object v) => v switch
        {
            DateTimeOffset d => d,
            System.DateTime d => d.Kind == DateTimeKind.Local ? new DateTimeOffset(d)
                : new DateTimeOffset(System.DateTime.SpecifyKind(d, DateTimeKind.Unspecified), TimeSpan.Zero),
            string s => DateTimeOffset.Parse(s, Invariant, DateTimeStyles.AssumeUniversal),
            _ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to datetimeoffset."),
        };

        private static TimeSpan ToTime(object v) => v switch
        {
            TimeSpan t => t,
            System.DateTime d => d.TimeOfDay,
            DateTimeOffset d => d.TimeOfDay,
            string s => TimeSpan.TryParse(s, Invariant, out var t) ? t : System.DateTime.Parse(s, Invariant).TimeOfDay,
            _ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to time."),
        };

        private static System.Guid ToGuid(object v) => v switch
        {
            System.Guid g => g,
            string s => System.Guid.Parse(s),
            byte[] { Length: 16 } b => new System.Guid(b),
            _ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to uniqueidentifier."),
        };

        /// <summary>
        /// Here a DateTime turns into "yyyy-MM-dd HH:mm:ss.FFFFFFF" text and a byte[] into "0x"
        /// hex. SQL Server converts datetime to varchar as "mon dd yyyy hh:miAM" by default, and
        /// binary to varchar as the raw bytes.
        /// </summary>
        private static string ToStr(object v) => v switch
        {
            string s => s,
            bool b => b ? "1" : "0",
            System.DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Invariant),
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", Invariant),
            System.Guid g => g.ToString().ToUpperInvariant(),
            byte[] b => "0x" + Convert.ToHexString(b),
            IFormattable f => f.ToString(null, Invariant),
            _ => v.ToString() ?? "",
        };

        private static byte[] ToBytes(object v) => v switch
        {
            byte[] b => b,
            System.Guid g => g.ToByteArray(),
            string s => Encoding.UTF8.GetBytes(s),
            _ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to varbinary."),
        };
    }
}
