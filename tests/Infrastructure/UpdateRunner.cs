/*
 * Copies a part's build output into a temporary folder and runs Update there against one database.
 * RunAsync places the program in temp/<database>/bin and writes the INI file one folder up. It
 * then runs Update.dll with a three-minute limit, reads Update.log and deletes the whole
 * temp/<database> folder. The returned log is therefore the only record of the run. ApiFixture
 * uses CopyProgram separately to copy the web app.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>Runs the built Update program as its users do: from a bin folder with the INI file in the folder above.</summary>
public static class UpdateRunner
{
    /// <summary>Copies a part's built program (its bin/configuration/net10.0 folder, without log files) into Target.</summary>
    public static void CopyProgram(string Part, string Target)
    {
        DirectoryInfo TestBin = new(AppContext.BaseDirectory), Root = TestBin;
        // Climbs from the test bin folder to the first ancestor that contains a folder named Part.
        // If none has one, Root becomes null and the loop throws.
        while (!Directory.Exists(Path.Combine(Root.FullName, Part)))
        {
            Root = Root.Parent;
        }
        // Reuses the test bin's last two folder names, so tests/bin/Debug/net10.0 maps to
        // Part/bin/Debug/net10.0. The copied program then has the same configuration and framework
        // as the tests.
        string Source = Path.Combine(Root.FullName, Part, "bin", TestBin.Parent.Name, TestBin.Name);
        foreach (string FileName in Directory.GetFiles(Source, "*", SearchOption.AllDirectories).Where(x => !x.EndsWith(".log")))
        {
            string TargetFile = Path.Combine(Target, Path.GetRelativePath(Source, FileName));
            Directory.CreateDirectory(Path.GetDirectoryName(TargetFile));
            File.Copy(FileName, TargetFile, true);
        }
    }

    public static async Task<(int ExitCode, string Log)> RunAsync(string database, string server = null)
    {
        string Folder = Path.Combine(Path.GetTempPath(), database) + Path.DirectorySeparatorChar;
        string Bin = Path.Combine(Folder, "bin") + Path.DirectorySeparatorChar;
        CopyProgram("001_Update", Bin);
        UserManagement.UserManagement UserManagement = new() { PathToIniFile = Folder };
        UserManagement.WriteIniFile(server ?? SqlServerStandIn.Server, database, SqlServerStandIn.User, SqlServerStandIn.Password, false);
        using Process Process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Update.dll")
        {
            WorkingDirectory = Bin,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Both pipes are drained concurrently from the start, so a full output buffer cannot stall
        // Update while it is being awaited.
        Task<string> Output = Process.StandardOutput.ReadToEndAsync();
        Task<string> Errors = Process.StandardError.ReadToEndAsync();
        using CancellationTokenSource Timeout = new(TimeSpan.FromMinutes(3));
        try
        {
            await Process.WaitForExitAsync(Timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // On timeout the process tree is killed and its output is put in the exception. In
            // that case the folder is not deleted.
            Process.Kill(true);
            throw new TimeoutException("Update did not finish: " + await Output + await Errors);
        }
        string LogFile = Bin + "Update.log";
        // A missing log file gives an empty string, so callers' Contains checks fail instead of
        // throwing.
        string Log = File.Exists(LogFile) ? await File.ReadAllTextAsync(LogFile) : "";
        Directory.Delete(Folder, true);
        return (Process.ExitCode, Log);
    }
}
