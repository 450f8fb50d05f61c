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

        var parameter = new Parameter { Name = Encoding.Unicode.GetString(Bytes(Byte() * 2)) };
        Byte(); // status flags
        byte type = Byte();
        int size, n;
        // Only INTN, BITN, 8-byte DATETIMN and the four character types are read; DECIMALN,
        // DATETIME2N, 4-byte smalldatetime and any other type end in error 8009 here, though SQL
        // Server accepts them.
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
            case 0x6F when d[p] == 8: // DATETIMN (datetime)
                (size, n) = (Byte(), Byte());
                parameter.Type = SqlType.DateTime;
                parameter.Value = n == 0 ? null : new DateTime(1900, 1, 1).AddDays((int)Int(4)).AddTicks(Int(4) * 100000 / 3);
                break;
            case 0xE7 or 0xEF or 0xA7 or 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
                int max = (int)Int(2);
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
                parameter.Type = unicode ? SqlType.NVarChar : SqlType.VarChar;
                parameter.MaxLength = max == 0xFFFF ? -1 : unicode ? max / 2 : max;
                // VARCHAR and CHAR bytes are decoded as Latin-1, ignoring the collation sent with
                // them, which SQL Server would use.
                parameter.Value = bytes == null ? null : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                break;
            default:
                throw new SqlServerError(8009, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {parameter.Name}: data type 0x{type:X2} is unknown.");
        }
        at = p;
        return parameter;
    }
}
