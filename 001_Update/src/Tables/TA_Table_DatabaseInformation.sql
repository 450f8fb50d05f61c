If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'Table_DatabaseInformation')
Create Table Table_DatabaseInformation (
    Number Int Identity(1, 1) Not Null Primary Key,
    DatabaseVersion NVarChar(250) Null,
    UserName NVarChar(100) Not Null Default('admin'),
    Password NVarChar(100) Not Null Default('admin'),
    Days2KeepLogEntries Int Not Null Default('100'),
    Write2SMSLogOnly Bit Not Null Default('false'),
    LocalNumberLength Int Not Null Default(8),
    CountryCode Int Not Null Default('45')
)
If Not Exists (Select * From Table_DatabaseInformation)
Insert Into Table_DatabaseInformation (DatabaseVersion) Values ('@SMSGateWayServerDatabaseVersion')
