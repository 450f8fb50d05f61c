If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'SMSReceiveLog')
Create Table SMSReceiveLog (
    ID Int Identity(1, 1) Not Null Primary Key,
    PhoneNumber NVarChar(50) Null,
    Message NVarChar(1024) Null,
    ReceivedFromGateway DateTime Null,
    WhenWritten2DB DateTime Null Default(GetDate()),
    Status NVarChar(1024) Null,
    ModemType Int Not Null Default(1)
)
