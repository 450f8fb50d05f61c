using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Tests;

/// <summary>The SQL Server stand-in (stubs/SqlServer) as the tests reach it: started by its start script when its port is closed.</summary>
public static class SqlServerStandIn
{
    static readonly string Folder = FindFolder();
    static readonly JsonElement Settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "appsettings.json"))).RootElement;
    static readonly int Port = Settings.GetProperty("Port").GetInt32();

    public static string Server => $"127.0.0.1,{Port}";
    public static string User => "sa";
    public static string Password => Settings.GetProperty("Logins").GetProperty(User).GetString()!;

    public static void EnsureStarted()
    {
        // The lock lets one caller at a time check the port and run the script, so concurrent test
        // classes start it at most once while the port is closed.
        lock (Folder)
        {
            if (IsListening())
                return;
            using var Start = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Folder, "start")]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Both streams are read to the end before waiting for exit, and are kept for the error
            // message if the script fails.
            string Output = Start.StandardOutput.ReadToEnd() + Start.StandardError.ReadToEnd();
            Start.WaitForExit();
            if (Start.ExitCode != 0)
                throw new InvalidOperationException($"stubs/SqlServer/start failed: {Output}");
        }
    }

    /// <summary>A database name no test used before (the stand-in creates it on first use).</summary>
    public static string NewDatabase(string prefix) => $"{prefix}_{Guid.NewGuid():N}"[..(prefix.Length + 13)];

    /// <summary>
    /// Encrypt=False is set so the connection does not use TLS.
    /// </summary>
    public static string ConnectionString(string Database) => $"Server=tcp:{Server};Database={Database};User ID={User};Password={Password};Encrypt=False";

    /// <summary>The first row of a query with @p0, @p1, ... as parameters (null when none).</summary>
    public static async Task<object[]> Row(SqlConnection Connection, string SQLStr, params object[] Values)
    {
        // Values bind by position to @p0, @p1, …, with types inferred by AddWithValue. Pass
        // DBNull.Value for SQL NULL.
        SqlCommand SQLCmd = new(SQLStr, Connection);
        for (int i = 0; i < Values.Length; i++)
        {
            SQLCmd.Parameters.AddWithValue("@p" + i, Values[i]);
        }
        using SqlDataReader Reader = await SQLCmd.ExecuteReaderAsync();
        // Only the first row is read; the rest are dropped when the reader is disposed.
        if (!await Reader.ReadAsync()) return null;
        object[] Row = new object[Reader.FieldCount];
        Reader.GetValues(Row);
        return Row;
    }

    /// <summary>
    /// A completed TCP connect counts as running. Whether SQL answers is not checked.
    /// </summary>
    static bool IsListening()
    {
        try
        {
            using TcpClient Client = new("127.0.0.1", Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    static string FindFolder()
    {
        // Climbs parent folders until one holds stubs/SqlServer/start. Reaching the file-system
        // root throws.
        for (var Dir = new DirectoryInfo(AppContext.BaseDirectory); Dir != null; Dir = Dir.Parent)
            if (File.Exists(Path.Combine(Dir.FullName, "stubs", "SqlServer", "start")))
                return Path.Combine(Dir.FullName, "stubs", "SqlServer");
        throw new DirectoryNotFoundException("stubs/SqlServer not found above " + AppContext.BaseDirectory);
    }
}
