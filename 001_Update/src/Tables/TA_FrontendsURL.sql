If Not Exists (Select * From INFORMATION_SCHEMA.TABLES Where TABLE_NAME = 'FrontendsURL')
Create Table FrontendsURL (
    ID Int Identity(1, 1) Not Null Primary Key,
    URL NVarChar(100) Null
)
