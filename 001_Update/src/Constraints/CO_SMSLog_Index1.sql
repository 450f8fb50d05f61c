If Not Exists (Select * From sys.indexes Where name = 'SMSLog_Index1' And object_id = OBJECT_ID('SMSLog'))
Create NonClustered Index SMSLog_Index1 On SMSLog (SMS_ID, Status)
