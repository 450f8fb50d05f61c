If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'MailAccounts')
Create Table MailAccounts (
    ID Int Identity(1, 1) Not Null Primary Key,
    Description NVarChar(250) Null,
    MailAccountFrom NVarChar(250) Null,
    MailAccountTo NVarChar(250) Null,
    MailAccountMailServer NVarChar(250) Null,
    MailAccountUserName NVarChar(250) Null,
    MailAccountPassword NVarChar(250) Null,
    PortNumber Int Not Null Default(25),
    UseSSL Bit Not Null Default('False')
)
