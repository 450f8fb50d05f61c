/*
 * Applies schema changes to a SQL Server database during an upgrade run, all through the one
 * shared connection and command timeout held by Program.UserManagement. CreateDatabaseObject turns
 * a script resource name into an object name and uses its prefix to decide whether to run the
 * script. It then reads the script through Tools, fills in placeholders and executes it. The other
 * methods add or drop columns, indexes, constraints, procedures and tables, using fixed or
 * caller-supplied T-SQL. DeleteColumn runs the constraint, index and statistics removals before it
 * drops the column itself.
 */
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.Data.SqlClient;
using UserManagement;
namespace Update
{
    public class DBFunctions
    {
        /// <summary>
        /// Accepts either a bare object name or a dotted resource name such as
        /// Update.Tables.TA_Users.sql, which the next steps reduce to TA_Users. The first three
        /// characters of the result then select the object kind.
        /// </summary>
        public async static Task CreateDatabaseObject(string ObjectName)
        {
            if (ObjectName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                // Removes the four-character .sql extension, ignoring case.
                ObjectName = ObjectName.Substring(0, ObjectName.Length - 4);
            }
            if (ObjectName.Contains("."))
            {
                // Keeps only the text after the last dot, so any namespace-style prefix is
                // dropped.
                int startIndex = ObjectName.LastIndexOf(".") + 1;
                ObjectName = ObjectName.Substring(startIndex, ObjectName.Length - startIndex);
            }

            // The name must have at least three characters here, because Substring runs before the
            // try block and throws on anything shorter. For TA_Users, ObjectType is TA_ and
            // ObjectTypeOld is TA.
            string ObjectType = ObjectName.Substring(0, 3);
            string ObjectTypeOld = ObjectName.Substring(0, 2);
            bool ObjectTypeFound = false;
            Program.UserManagement.Write2LogFile("(" + ObjectName + ")");

            // Prefixes are matched ignoring case. ta_ and co_ scripts always run. sp_, tr_, uf_
            // and vi_ scripts run only when the object is missing; otherwise the method returns
            // without touching the database.
            switch (ObjectType.ToLower())
            {
                case "ta_":
                    ObjectTypeFound = true;

                    break;

                case "sp_":

                    if (await Program.UserManagement.DoesStoredProcedureExistAsync(ObjectName))
                    {
                        return;
                    }
                    ObjectTypeFound = true;
                    break;

                case "tr_":
                    if (await Program.UserManagement.DoesTriggerExistAsync(ObjectName))
                    {
                        return;
                    }
                    ObjectTypeFound = true;

                    break;

                case "co_":
                    ObjectTypeFound = true;

                    break;

                case "uf_":
                    // This existence check is synchronous, unlike the other three checks in this
                    // switch.
                    if (Program.UserManagement.DoesUserDefinedFunctionExist(ObjectName))
                    {
                        return;
                    }
                    ObjectTypeFound = true;

                    break;

                case "vi_":
                    if (await Program.UserManagement.DoesViewExistAsync(ObjectName))
                    {
                        return;
                    }
                    ObjectTypeFound = true;

                    break;
            }
            // CustomSQLTypes has no recognised prefix but is still run every time.
            if (ObjectName.ToLower() == "CustomSQLTypes".ToLower())
            {
                ObjectTypeFound = true;
            }
            // Names without a known three-character prefix fall back to two-character ones: sp and
            // v_ objects run only when they are missing. Any other name is skipped quietly, with
            // nothing logged. For example, spGetUser runs only if that procedure does not exist.
            if (!ObjectTypeFound)
            {
                switch (ObjectTypeOld.ToLower())
                {
                    case "sp":

                        if (await Program.UserManagement.DoesStoredProcedureExistAsync(ObjectName))
                        {
                            return;
                        }
                        break;

                    case "v_":
                        if (await Program.UserManagement.DoesViewExistAsync(ObjectName))
                        {
                            return;
                        }
                        break;

                    default:
                        return;
                }
            }
            try
            {
                // An empty or whitespace-only script ends the call quietly.
                string SQLStr = await Tools.ReadSQLFile(ObjectName);
                if (string.IsNullOrWhiteSpace(SQLStr))
                {
                    return;
                }
                switch (ObjectType.ToLower())
                {
                    // For table scripts, @AnonymousPassword becomes a newly generated password of
                    // 16 to 20 characters. Single quotes in it are doubled so it stays valid
                    // inside a T-SQL string literal. @SMSGateWayServerDatabaseVersion becomes
                    // Updates.DatabaseVersion. Both are plain text replacements, not command
                    // parameters.
                    case "ta_":
                        SQLStr = SQLStr.Replace("@AnonymousPassword", Program.UserManagement.GeneratePassword(new PasswordOptions() { MinimumLength = 16, MaximumLength = 20 }).Replace("'", "''"));
                        SQLStr = SQLStr.Replace("@SMSGateWayServerDatabaseVersion", Updates.DatabaseVersion);
                        break;
                }
                // The whole script is sent as a single text command on the shared connection.
                SqlCommand cmd = new(SQLStr)
                {
                    CommandType = CommandType.Text,
                    Connection = Program.UserManagement.SQLDBConnection,
                    CommandTimeout = Program.UserManagement.CommandTimeOut
                };
                _ = await cmd.ExecuteNonQueryAsync();
            }
            catch (SqlException SqlEx)
            {
                // Each SqlError is written in the Msg/Level/State/Procedure/Line layout of SQL
                // Server's own error output, followed by its message, before the program is
                // closed.
                StringBuilder Str = new();
                foreach (SqlError myError in SqlEx.Errors)
                {
                    _ = Str.AppendLine($"Msg {myError.Number}, Level {myError.Class}, State {myError.State}, Procedure {myError.Procedure}, Line {myError.LineNumber}{Environment.NewLine}{myError.Message}");
                }
                Program.UserManagement.Write2LogFile(Str.ToString());
                Tools.ShowMessage("Error during database upgrade. Contact dalleFen before proceeding.");
                Tools.CloseProgram();
            }
            catch (Exception ex)
            {
                // Failures that are not SQL errors are logged with the calling method's name and
                // also end the program.
                Program.UserManagement.Write2LogFile("(" + Program.UserManagement.GetActualAsyncMethodName() + ")", string.Join(Environment.NewLine, ex));
                Tools.ShowMessage("Error during database upgrade. Contact dalleFen before proceeding.");
                Tools.CloseProgram();
            }
        }
        /// <summary>
        /// Drops the indexes of a table that include the given column, then one more index-backed
        /// constraint on it, all in one batch. Table and column go in as parameters; index names
        /// are joined into dynamic SQL. An empty Column returns at once.
        /// </summary>
        public async static Task DeleteIndexesFromTableColumns(string TableName, string Column)
        {
            if (string.IsNullOrEmpty(Column))
            {
                return;
            }
            // The cursor covers non-heap, non-primary-key indexes in user tables, with each index
            // name listed once. The second SELECT has no primary-key filter, so after the loop it
            // picks up a remaining matching index, including a primary key, and drops it as a
            // constraint. When several rows match, the variable keeps the last one assigned. When
            // none match, @IndexName stays NULL, so @sql is NULL too.
            string SQLStr = @"
declare @IndexName sysname
Declare @sql nvarchar(max) = ''
       
Declare Fields_Cursor CURSOR LOCAL FAST_FORWARD For
select Distinct I.[name]
FROM sys.[tables] As T
JOIN sys.[indexes] I On T.[object_id] = I.[object_id]
JOIN sys.[index_columns] IC On I.[object_id] = IC.[object_id] And I.[index_id] = IC.[index_id]
JOIN sys.[all_columns] AC On T.[object_id] = AC.[object_id] And IC.[column_id] = AC.[column_id]
WHERE
T.[is_ms_shipped] = 0
And I.[type_desc] <> 'HEAP'
And (T.[name] = @TableName)
And (AC.[name] = @Column)
And (I.is_primary_key = 'False')
OPEN Fields_Cursor
FETCH NEXT FROM Fields_Cursor INTO @IndexName
While @@FETCH_STATUS = 0
BEGIN
    Set @sql = N'drop index ' + @IndexName + ' On ' + QUOTENAME(@TableName)
    Exec sp_executesql @sql
FETCH NEXT FROM Fields_Cursor INTO @IndexName
End
CLOSE Fields_Cursor
DEALLOCATE Fields_Cursor

Set @IndexName = Null
Select @IndexName = I.[name]
From sys.[tables] As T
JOIN sys.[indexes] I On T.[object_id] = I.[object_id]
JOIN sys.[index_columns] IC On I.[object_id] = IC.[object_id] And I.[index_id] = IC.[index_id]
JOIN sys.[all_columns] AC On T.[object_id] = AC.[object_id] And IC.[column_id] = AC.[column_id]
WHERE
T.[is_ms_shipped] = 0
And I.[type_desc] <> 'HEAP'
And (T.[name] = @TableName)
And (AC.[name] = @Column)

set @sql = N'alter table ' + QUOTENAME(@TableName) + ' drop constraint ' + @IndexName
exec sp_executesql @sql
";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            // A null TableName becomes an empty string, which matches no table.
            _ = SQLCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
            _ = SQLCmd.Parameters.AddWithValue("@Column", Column);
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Runs any caller text with its own timeout, 1800 seconds by default instead of
        /// UserManagement.CommandTimeOut. Failures go back to the caller.
        /// </summary>
        public static async Task SQLCommand(string SQLStr, int CommandTimeOut = 1800)
        {
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = CommandTimeOut
            };
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Drops a stored procedure only if OBJECT_ID finds an object of type P under the given
        /// name. The existence test uses a parameter, while the DROP statement builds the name into
        /// the text.
        /// </summary>
        public async static Task DeleteStoredProcedure(string StoredProcedureName)
        {
            if (string.IsNullOrEmpty(StoredProcedureName))
            {
                return;
            }
            // Square brackets are stripped and the name is wrapped in one pair, so both [spOld]
            // and spOld give Drop Procedure [spOld].
            string SQLStr = $@"
IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@StoredProcedureName, 'P'))
    Drop Procedure [{StoredProcedureName.Replace("[", "").Replace("]", "")}]
";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            _ = SQLCmd.Parameters.AddWithValue("@StoredProcedureName", StoredProcedureName);
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Runs a caller-supplied column script. If the server reports error number 2705 among its
        /// errors, the method returns as if it had succeeded. Any other SQL failure is logged with
        /// the version and stops the program.
        /// </summary>
        public async static Task AddColumn(string SQLStr)
        {
            if (string.IsNullOrEmpty(SQLStr))
            {
                return;
            }
            try
            {
                SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
                {
                    CommandTimeout = Program.UserManagement.CommandTimeOut
                };
                _ = await SQLCmd.ExecuteNonQueryAsync();
            }
            catch(SqlException ex)
            {
                // Errors are checked in order. With errors A then 2705, A's number is logged and
                // the method returns. With only A, its number is logged, then the full exception,
                // and the program closes.
                foreach (SqlError er in ex.Errors)
                {
                    if (er.Number == 2705)
                    {
                        return;
                    }
                    Program.UserManagement.Write2LogFile(er.Number.ToString());
                }
                Program.UserManagement.Write2LogFile(Program.VersionNumber, string.Join("\r\n", ex));
                Tools.ShowMessage("Error during database upgrade. Contact dalleFen before proceeding." + " Version = " + Program.VersionNumber);
                Tools.CloseProgram();
            }
        }
        /// <summary>
        /// The UPDATE has no WHERE clause, so every row of Table_DatabaseInformation gets the new
        /// value; Update2NewestVersion reads the column back as a single scalar. A null version is
        /// stored as an empty string.
        /// </summary>
        public async static Task UpdateDatabaseVersionToNewVersion(string VersionNumber)
        {
            string SQLStr = "Update Table_DatabaseInformation Set DatabaseVersion  = @VersionNumber";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            _ = SQLCmd.Parameters.AddWithValue("@VersionNumber", VersionNumber ?? "");
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// Same pattern as AddColumn, but error number 1913 is the one treated as success. Other
        /// error numbers are not logged one by one.
        /// </summary>
        public async static Task AddIndex(string SQLStr)
        {
            if (string.IsNullOrEmpty(SQLStr))
            {
                return;
            }
            try
            {
                SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
                {
                    CommandTimeout = Program.UserManagement.CommandTimeOut
                };
                _ = await SQLCmd.ExecuteNonQueryAsync();
            }
            catch (SqlException ex)
            {
                foreach (SqlError er in ex.Errors)
                {
                    if (er.Number == 1913)
                    {
                        return;
                    }
                }
                Program.UserManagement.Write2LogFile(Program.VersionNumber, string.Join("\r\n", ex));
                Tools.ShowMessage("Error during database upgrade. Contact dalleFen before proceeding." + " Version = " + Program.VersionNumber);
                Tools.CloseProgram();
            }
        }
        /// <summary>
        /// Removes one default constraint from the table, limited to the given column when one is
        /// named. Then, only when a column is named, it removes one key constraint that
        /// INFORMATION_SCHEMA lists for that column.
        /// </summary>
        public async static Task DeleteConstraintsFromTableColumn(string TableName, string Column)
        {
            // The column filter is added to the text only when Column is non-empty; the value
            // itself still goes in as the @Column parameter. With an empty Column, any default on
            // the table qualifies. When several qualify, @default keeps the last one assigned, so
            // only that one is dropped per call.
            string SQLStr = $@"
declare @default sysname, @sql nvarchar(max)
Select @default = name 
from sys.default_constraints 
where
parent_object_id = object_id(@TableName)
And Type = 'D'
And parent_column_id In (
Select column_id 
From sys.columns 
where object_id = object_id(@TableName)
{(string.IsNullOrEmpty(Column) ? "" : " And name = @Column")}
)

set @sql = N'alter table ' + QUOTENAME(@TableName) + ' drop constraint ' + @default
exec sp_executesql @sql
";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            _ = SQLCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
            _ = SQLCmd.Parameters.AddWithValue("@Column", Column ?? "");
            _ = await SQLCmd.ExecuteNonQueryAsync();

            // Each batch drops at most one constraint, because its SELECT fills a single variable.
            // A column in several key constraints therefore needs repeated calls.
            if (!string.IsNullOrEmpty(Column))
            {
                SQLStr = @"
Declare @default sysname, @sql nvarchar(max)
Select Distinct @default = INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME
FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS 
INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ON INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME = INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME
WHERE
INFORMATION_SCHEMA.TABLE_CONSTRAINTS.TABLE_NAME = @TableName
And INFORMATION_SCHEMA.KEY_COLUMN_USAGE.COLUMN_NAME = @Column

set @sql = N'alter table ' + QUOTENAME(@TableName) + ' drop constraint ' + @default
exec sp_executesql @sql
";
                SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
                {
                    CommandTimeout = Program.UserManagement.CommandTimeOut
                };
                _ = SQLCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
                _ = SQLCmd.Parameters.AddWithValue("@Column", Column);
                _ = await SQLCmd.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Drops every foreign key that points at the given column of the given table, running
        /// ALTER TABLE on each referencing table. Of the fetched values, only FKTABLE_NAME and
        /// FK_NAME are used. The table is found through object_id on the quoted bare name, so it
        /// resolves in the caller's default schema.
        /// </summary>
        public async static Task DeleteForeignKeyConstraintsFromTableColumn(string TableName, string Column)
        {
            string SQLStr = @"
Declare @sql nvarchar(max)

Declare @DBName nvarchar(max)
Declare @PKTABLE_OWNER nvarchar(max)
Declare @PKTABLE_NAME nvarchar(max)
Declare @PKTABLE_COLUMNNAME nvarchar(max)
Declare @FKTABLE_OWNER nvarchar(max)
Declare @FKTABLE_NAME nvarchar(max)
Declare @FKCOLUMN_NAME nvarchar(max)
Declare @FK_NAME nvarchar(max)

Declare Fields_Cursor CURSOR LOCAL FAST_FORWARD For
Select convert(sysname, db_name()) As DBName
, convert(sysname, schema_name(sys.objects.schema_id)) As PKTABLE_OWNER
, convert(sysname, sys.objects.name) As PKTABLE_NAME
, convert(sysname, sys.columns.name) As PKTABLE_COLUMNNAME
, convert(sysname, schema_name(FKTable.schema_id)) As FKTABLE_OWNER
, convert(sysname, FKTable.name) As FKTABLE_NAME
, convert(sysname, FKColumns.name) As FKCOLUMN_NAME
, convert(sysname, object_name(sys.foreign_keys.object_id)) As FK_NAME

From sys.objects

Join sys.foreign_keys On sys.objects.object_id = sys.foreign_keys.referenced_object_id
Join sys.foreign_key_columns on (sys.foreign_key_columns.constraint_object_id = sys.foreign_keys.object_id) 

Join sys.objects FKTable On FKTable.object_id = sys.foreign_keys.parent_object_id

Join sys.indexes i on (sys.foreign_keys.referenced_object_id = i.object_id and sys.foreign_keys.key_index_id = i.index_id)
Join sys.columns On sys.columns.object_id = sys.foreign_keys.referenced_object_id And sys.columns.column_id = sys.foreign_key_columns.referenced_column_id
Join sys.columns FKColumns On FKColumns.object_id = sys.foreign_keys.parent_object_id And FKColumns.column_id = sys.foreign_key_columns.parent_column_id

Where
(sys.objects.object_id = object_id(quotename(@TableName)))
And (convert(sysname, sys.columns.name) = @Column)
OPEN Fields_Cursor
FETCH NEXT FROM Fields_Cursor INTO @DBName, @PKTABLE_OWNER, @PKTABLE_NAME, @PKTABLE_COLUMNNAME, @FKTABLE_OWNER, @FKTABLE_NAME, @FKCOLUMN_NAME, @FK_NAME 
While @@FETCH_STATUS = 0
BEGIN
	set @sql = N'alter table [' + @FKTABLE_NAME + '] drop constraint ' + @FK_NAME
	exec sp_executesql @sql
FETCH NEXT FROM Fields_Cursor INTO @DBName, @PKTABLE_OWNER, @PKTABLE_NAME, @PKTABLE_COLUMNNAME, @FKTABLE_OWNER, @FKTABLE_NAME, @FKCOLUMN_NAME, @FK_NAME 
End
CLOSE Fields_Cursor
DEALLOCATE Fields_Cursor
";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            _ = SQLCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
            _ = SQLCmd.Parameters.AddWithValue("@Column", Column ?? "");
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
        /// <summary>
        /// A thin async wrapper over UserManagement's column check.
        /// </summary>
        public async static Task<bool> DoesColumnExistInTable(string TableName, string ColumnName)
        {
            return await Program.UserManagement.DoesColumnExistInTableAsync(TableName, ColumnName);
        }
        /// <summary>
        /// Both names are required. Empty input, or a column that does not exist, leaves the table
        /// unchanged. Foreign keys pointing at the column, default and key constraints, indexes and
        /// statistics are removed first, because SQL Server refuses to drop a column they still
        /// depend on. These existence checks use the synchronous variant.
        /// </summary>
        public async static Task DeleteColumn(string TableName, string Column)
        {
            if (string.IsNullOrEmpty(TableName) || string.IsNullOrEmpty(Column))
            {
                return;
            }
            if (Program.UserManagement.DoesColumnExistInTable(TableName, Column))
            {
                await DeleteForeignKeyConstraintsFromTableColumn(TableName, Column);
                await DeleteConstraintsFromTableColumn(TableName, Column);
                await DeleteIndexesFromTableColumns(TableName, Column);
                await Program.UserManagement.DeleteStatisticsFromTable(TableName, Column);
                try
                {
                    // Brackets are stripped from both names and replaced with one pair each. Only
                    // this ALTER is guarded; SQL errors in the removal steps above go back to the
                    // caller.
                    string SQLStr = "ALTER TABLE [" + TableName.Replace("[", "").Replace("]", "") + "] Drop COLUMN [" + Column.Replace("[", "").Replace("]", "") + "]";
                    SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
                    {
                        CommandTimeout = Program.UserManagement.CommandTimeOut
                    };
                    _ = await SQLCmd.ExecuteNonQueryAsync();
                }
                catch (SqlException ex)
                {
                    // The inner exception's message is added only when there is one and it differs
                    // from the outer message.
                    Program.UserManagement.Write2LogFile(Program.VersionNumber, TableName + " - " + ex.Message + (ex.InnerException != null && ex.InnerException.Message != ex.Message ? "\r\nInnerException = " + ex.InnerException.Message : ""), true);
                    Tools.ShowMessage("Error during database upgrade. Contact dalleFen before proceeding." + " Version = " + Program.VersionNumber);
                    Tools.CloseProgram();
                }
            }
        }
        /// <summary>
        /// Drops each dbo table whose name equals TableName, ignoring case. If none matches, the
        /// cursor is empty and nothing happens, so repeated calls do no harm.
        /// </summary>
        public async static Task DeleteTable(string TableName)
        {
            if (string.IsNullOrEmpty(TableName))
            {
                return;
            }
            string SQLStr = @"
Declare @sql nvarchar(max)
Declare @TABLE_NAME nvarchar(max)

Declare Fields_Cursor CURSOR LOCAL FAST_FORWARD For
SELECT TABLE_NAME
FROM INFORMATION_SCHEMA.TABLES
WHERE
(TABLE_SCHEMA = 'dbo')
And (Lower(TABLE_NAME) = Lower(@TableName))
OPEN Fields_Cursor
FETCH NEXT FROM Fields_Cursor INTO @TABLE_NAME
While @@FETCH_STATUS = 0
BEGIN
	set @sql = N'Drop Table [' + @TABLE_NAME + ']'
	exec sp_executesql @sql
FETCH NEXT FROM Fields_Cursor INTO @TABLE_NAME
End
CLOSE Fields_Cursor
DEALLOCATE Fields_Cursor
";
            SqlCommand SQLCmd = new(SQLStr, Program.UserManagement.SQLDBConnection)
            {
                CommandTimeout = Program.UserManagement.CommandTimeOut
            };
            _ = SQLCmd.Parameters.AddWithValue("@TableName", TableName);
            _ = await SQLCmd.ExecuteNonQueryAsync();
        }
    }
}
