If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'WebServicesSettings')
Create Table WebServicesSettings (
    ID Int Identity(1, 1) Not Null Primary Key,
    AnonymousUserName NVarChar(100) Not Null Default(''),
    AnonymousPassword NVarChar(100) Not Null Default('')
)
If Not Exists (Select * From WebServicesSettings)
Insert Into WebServicesSettings (AnonymousUserName, AnonymousPassword) Values ('WebserviceUser', '@AnonymousPassword')
