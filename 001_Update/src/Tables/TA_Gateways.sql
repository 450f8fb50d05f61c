If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'Gateways')
Create Table Gateways (
    ID Int Identity(1, 1) Not Null Primary Key,
    URL NVarChar(100) Null,
    UserName NVarChar(100) Null Default(''),
    Password NVarChar(100) Null Default(''),
    ModemType Int Not Null Default(1)
)
