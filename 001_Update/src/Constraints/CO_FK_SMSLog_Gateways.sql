If Not Exists (Select * From sys.foreign_keys Where name = 'FK_SMSLog_Gateways')
Alter Table SMSLog Add Constraint FK_SMSLog_Gateways Foreign Key (Gateway_ID) References Gateways (ID) On Delete Cascade
