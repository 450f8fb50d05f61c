/*
 * Tests UserManagement members that need a database. Connected writes an INI file into a new
 * temporary folder that points at a freshly made database. Init then reads that folder and opens
 * SQLDBConnection, which each test uses directly until CloseProgram.
 */
using Microsoft.Data.SqlClient;
using UM = UserManagement.UserManagement;

namespace Tests;

/// <summary>The members of UserManagement that need a server, against the SQL Server stand-in.</summary>
public class UserManagementServerTests
{
    /// <summary>
    /// A null Password uses the server's own password, and any other value is written as is, so
    /// Init then fails to log in.
    /// </summary>
    private static async Task<UM> Connected(string Password = null)
    {
        SqlServerStandIn.EnsureStarted();
        // The trailing backslash stays in the string given to UserManagement, but the directory is
        // created with forward slashes so no folder name ends in a backslash where that is an
        // ordinary character.
        string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "\\";
        Directory.CreateDirectory(Folder.Replace('\\', '/'));
        UM UserManagement = new() { PathToIniFile = Folder };
        UserManagement.WriteIniFile(SqlServerStandIn.Server, SqlServerStandIn.NewDatabase("UM"), SqlServerStandIn.User, Password ?? SqlServerStandIn.Password, false);
        await UserManagement.Init(Folder);
        return UserManagement;
    }

    [Fact]
    public async Task InitConnectsWithTheIniFile_AWrongPasswordIsThrown()
    {
        UM UserManagement = await Connected();
        Assert.Equal(System.Data.ConnectionState.Open, UserManagement.SQLDBConnection.State);
        UserManagement.CloseProgram();
        SqlException Error = await Assert.ThrowsAsync<SqlException>(() => Connected("wrong"));
        // 18456 is SQL Server's login-failed error number, so the throw comes from the rejected
        // password.
        Assert.Equal(18456, Error.Number);
    }

    [Fact]
    public async Task CatalogChecksFindWhatExists()
    {
        UM UserManagement = await Connected();
        await new SqlCommand("Create Table Gateways (ID Int Identity(1, 1) Primary Key, URL NVarChar(100) Null)", UserManagement.SQLDBConnection).ExecuteNonQueryAsync();
        Assert.True(await UserManagement.DoesColumnExistInTableAsync("Gateways", "URL"));
        Assert.False(UserManagement.DoesColumnExistInTable("Gateways", "ModemType"));
        Assert.False(await UserManagement.DoesStoredProcedureExistAsync("Gateways"));
        Assert.False(await UserManagement.DoesViewExistAsync("Gateways"));
        Assert.False(await UserManagement.DoesTriggerExistAsync("Gateways"));
        Assert.False(UserManagement.DoesUserDefinedFunctionExist("Gateways"));
        // Nothing is asserted here; the call only has to finish without throwing.
        await UserManagement.DeleteStatisticsFromTable("Gateways", "URL");
        UserManagement.CloseProgram();
    }
}
