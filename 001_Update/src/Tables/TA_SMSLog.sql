If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'SMSLog')
Create Table SMSLog (
    ID Int Identity(1, 1) Not Null Primary Key,
    Gateway_ID Int Null,
    SMS_ID Int Null,
    SendToPhone NVarChar(100) Null,
    Message NVarChar(2048) Null,
    WhenSubmitted DateTime Not Null,
    WhenSent DateTime Null,
    Status Int Not Null Default('-1'),
    ModemType Int Not Null Default(1)
)
