// Part of the stand-in for Microsoft SQL Server (see Program.cs): writes the tokens of a TDS response message.
using System.Text;

namespace SqlServerStandIn;

sealed class TdsWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    /// <summary>
    /// Every text column is described with this one collation, where SQL Server sends each column's
    /// own.
    /// </summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream Buffer = new();
    readonly BinaryWriter W;
    readonly int Max;
    int LastCut;

    public TdsWriter(int packetSize = 4096) => (W, Max) = (new BinaryWriter(Buffer, Encoding.Unicode), packetSize - 8);

    public byte[] ToArray() => Buffer.ToArray();

    // Where packets end before they are full. PLP length fields and chunks stay inside one packet, like SQL Server
    // sends them: SqlClient's async reads can fail on a PLP chunk that straddles two packets which arrive apart.
    public readonly List<int> Cuts = [];

    int Space => Max - ((int)Buffer.Position - LastCut) % Max;

    void Room(int bytes)
    {
        if (Space < bytes)
            Cuts.Add(LastCut = (int)Buffer.Position);
    }

    void BVarChar(string s) { W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

    void BVarByte(byte[] b) { W.Write((byte)b.Length); W.Write(b); }

    // A token with a 2-byte length before its body.
    void Sized(byte token, Action body)
    {
        W.Write(token);
        long at = Buffer.Position;
        W.Write((ushort)0);
        body();
        long end = Buffer.Position;
        Buffer.Position = at;
        W.Write((ushort)(end - at - 2));
        Buffer.Position = end;
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, () => { W.Write(type); BVarChar(newValue); BVarChar(oldValue); });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Sized(0xE3, () => { W.Write(type); BVarByte(newValue); BVarByte(oldValue); });

    public void LoginAck() => Sized(0xAD, () =>
    {
        W.Write((byte)1);
        W.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
        BVarChar("Microsoft SQL Server");
        W.Write(new byte[] { 16, 0, 0x03, 0xE8 }); // 16.0.1000
    });

    public void Error(SqlServerError e) => Sized(0xAA, () =>
    {
        W.Write(e.Number);
        W.Write(e.State);
        W.Write(e.Class);
        W.Write((ushort)e.Message.Length);
        W.Write(Encoding.Unicode.GetBytes(e.Message));
        BVarChar(Environment.MachineName);
        BVarChar("");
        W.Write(e.LineNumber);
    });

    public void DoneToken(byte token, ushort status, ushort command, long count)
    {
        W.Write(token);
        W.Write(status);
        W.Write(command);
        W.Write(count);
    }

    public void ReturnStatus(int value) { W.Write((byte)0x79); W.Write(value); }

    // Each result with DONE(MORE|COUNT); then the error, if any. The caller writes the final DONE/DONEPROC.
    public void Results(BatchResult batch, byte doneToken)
    {
        foreach (var result in batch.Results)
            if (result is ResultSet set)
            {
                ColMetadata(set.Columns);
                foreach (var row in set.Rows)
                {
                    W.Write((byte)0xD1);
                    for (int i = 0; i < set.Columns.Count; i++)
                        Value(set.Columns[i], row[i]);
                }
                // Every result carries command code 0xC1 for a result set or 0xC3 for a row count,
                // whatever statement produced it, where SQL Server reports each statement's own
                // command.
                DoneToken(doneToken, 0x11, 0xC1, set.Rows.Count);
            }
            else if (result is RowCountResult count)
                DoneToken(doneToken, 0x11, 0xC3, count.Count);
        if (batch.Error != null)
            Error(batch.Error);
    }

    static bool IsMax(ColumnInfo c) => c.MaxLength is < 1 or > 4000;

    /// <summary>
    /// Decimal, DateTimeOffset, VarChar and NVarChar all go out as nvarchar, values formatted as
    /// invariant-culture text, so clients read strings where SQL Server sends decimal,
    /// datetimeoffset or varchar columns. Lengths over 4000 or below 1 become nvarchar(max).
    /// </summary>
    static bool IsText(ColumnInfo c) => c.Type is not (SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit or SqlType.DateTime or SqlType.Date);

    void ColMetadata(List<ColumnInfo> columns)
    {
        W.Write((byte)0x81);
        W.Write((ushort)columns.Count);
        foreach (var c in columns)
        {
            W.Write(0); // user type
            W.Write((ushort)(c.IsIdentity ? 0x11 : 0x01)); // always nullable: SqlClient reads NOT NULL columns of INTN/BITN/... as fixed length
            switch (c.Type)
            {
                case SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt:
                    W.Write((byte)0x26); W.Write((byte)IntLength(c.Type)); break;
                case SqlType.Bit: W.Write((byte)0x68); W.Write((byte)1); break;
                case SqlType.DateTime: W.Write((byte)0x6F); W.Write((byte)8); break;
                case SqlType.Date: W.Write((byte)0x28); break;
                default: W.Write((byte)0xE7); W.Write((ushort)(IsMax(c) ? 0xFFFF : c.MaxLength * 2)); W.Write(Collation); break; // other types as their text
            }
            BVarChar(c.Name);
        }
    }

    static int IntLength(SqlType t) => t switch { SqlType.BigInt => 8, SqlType.SmallInt => 2, SqlType.TinyInt => 1, _ => 4 };

    void Value(ColumnInfo c, object? v)
    {
        if (IsText(c))
        {
            var bytes = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!);
            if (!IsMax(c))
            {
                W.Write((ushort)(bytes?.Length ?? 0xFFFF));
                if (bytes != null)
                    W.Write(bytes);
            }
            else
            {
                Room(8);
                W.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length); // PLP: total length, chunks, terminator
                if (bytes == null)
                    return;
                for (int at = 0, n; at < bytes.Length; at += n)
                {
                    Room(6);
                    n = Math.Min(bytes.Length - at, (Space - 4) & ~1);
                    W.Write(n);
                    W.Write(bytes, at, n);
                }
                Room(4);
                W.Write(0);
            }
            return;
        }
        if (v == null) { W.Write((byte)0); return; }
        switch (c.Type)
        {
            case SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt:
                W.Write((byte)IntLength(c.Type));
                W.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, IntLength(c.Type)); break;
            case SqlType.Bit: W.Write((byte)1); W.Write(Convert.ToBoolean(v)); break;
            case SqlType.DateTime:
                var t = Convert.ToDateTime(v);
                W.Write((byte)8);
                W.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                W.Write((uint)Math.Min(25919999, Math.Round(t.TimeOfDay.Ticks * 3 / 100000.0))); break;
            case SqlType.Date:
                W.Write((byte)3);
                W.Write(BitConverter.GetBytes(Convert.ToDateTime(v).Date.Subtract(DateTime.MinValue).Days), 0, 3); break;
        }
    }
}
