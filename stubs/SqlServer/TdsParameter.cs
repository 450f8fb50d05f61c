// Part of the stand-in for Microsoft SQL Server (see Program.cs): reads one RPC parameter (name, TYPE_INFO, value).
using System.Text;

namespace SqlServerStandIn;

static class TdsParameter
{
    public static Parameter Read(byte[] d, ref int at)
    {
        int p = at;
        byte Byte() => d[p++];
        long Int(int n)
        {
            long v = 0;
            for (int i = n - 1; i >= 0; i--)
                v = v << 8 | d[p + i];
            p += n;
            return v;
        }
        byte[] Bytes(int n) => d[((p += n) - n)..p];
        long Time(int n, byte scale) => Int(n) * (long)Math.Pow(10, 7 - scale);

        var parameter = new Parameter { Name = Encoding.Unicode.GetString(Bytes(Byte() * 2)) };
        Byte(); // status flags
        byte type = Byte();
        int size, n;
        switch (type)
        {
            case 0x26: // INTN
                (size, n) = (Byte(), Byte());
                parameter.Type = size switch { 1 => SqlType.TinyInt, 2 => SqlType.SmallInt, 8 => SqlType.BigInt, _ => SqlType.Int };
                long v = Int(n);
                parameter.Value = n == 0 ? null : size switch { 1 => (byte)v, 2 => (short)v, 8 => v, _ => (object)(int)v };
                break;
            case 0x68: // BITN
                (size, n) = (Byte(), Byte());
                parameter.Type = SqlType.Bit;
                parameter.Value = n == 0 ? null : Byte() != 0;
                break;
            case 0x6D: // FLTN
                (size, n) = (Byte(), Byte());
                parameter.Type = SqlType.Float;
                parameter.Value = n == 0 ? null : n == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
                break;
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
                Byte();
                parameter.Type = SqlType.Decimal;
                byte scale = (Bytes(2)[1]);
                if ((n = Byte()) > 0)
                {
                    bool negative = Byte() == 0;
                    var m = Bytes(n - 1).Concat(new byte[12]).ToArray();
                    parameter.Value = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
                }
                break;
            case 0x24: // GUID
                (size, n) = (Byte(), Byte());
                parameter.Type = SqlType.UniqueIdentifier;
                parameter.Value = n == 0 ? null : new Guid(Bytes(16));
                break;
            case 0x6F: // DATETIMN (smalldatetime, datetime)
                (size, n) = (Byte(), Byte());
                parameter.Type = SqlType.DateTime;
                parameter.Value = n == 0 ? null : n == 4
                    ? new DateTime(1900, 1, 1).AddDays(Int(2)).AddMinutes(Int(2))
                    : new DateTime(1900, 1, 1).AddDays((int)Int(4)).AddTicks(Int(4) * 100000 / 3);
                break;
            case 0x28: // DATEN
                parameter.Type = SqlType.DateTime;
                parameter.Value = Byte() == 0 ? null : new DateTime(Int(3) * TimeSpan.TicksPerDay);
                break;
            case 0x2A: // DATETIME2N
                (scale, n) = (Byte(), Byte());
                parameter.Type = SqlType.DateTime;
                parameter.Value = n == 0 ? null : new DateTime(Time(n - 3, scale) + Int(3) * TimeSpan.TicksPerDay);
                break;
            case 0x2B: // DATETIMEOFFSETN
                (scale, n) = (Byte(), Byte());
                parameter.Type = SqlType.DateTimeOffset;
                if (n > 0)
                {
                    long utc = Time(n - 5, scale) + Int(3) * TimeSpan.TicksPerDay;
                    var offset = TimeSpan.FromMinutes((short)Int(2));
                    parameter.Value = new DateTimeOffset(utc + offset.Ticks, offset);
                }
                break;
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // NVARCHAR, NCHAR, VARCHAR, CHAR, VARBINARY, BINARY
                int max = (int)Int(2);
                if (type is not (0xA5 or 0xAD))
                    Bytes(5); // collation
                byte[]? bytes = null;
                if (max != 0xFFFF)
                    bytes = (n = (int)Int(2)) == 0xFFFF ? null : Bytes(n);
                else if (Int(8) != -1) // PLP: total length, chunks, terminator
                {
                    var chunks = new MemoryStream();
                    while ((n = (int)Int(4)) > 0)
                        chunks.Write(Bytes(n));
                    bytes = chunks.ToArray();
                }
                bool unicode = type is 0xE7 or 0xEF;
                parameter.Type = type is 0xA5 or 0xAD ? SqlType.VarBinary : unicode ? SqlType.NVarChar : SqlType.VarChar;
                parameter.MaxLength = max == 0xFFFF ? -1 : unicode ? max / 2 : max;
                parameter.Value = bytes == null || parameter.Type == SqlType.VarBinary ? bytes : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                break;
            default:
                throw new SqlServerError(8009, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {parameter.Name}: data type 0x{type:X2} is unknown.");
        }
        at = p;
        return parameter;
    }
}
