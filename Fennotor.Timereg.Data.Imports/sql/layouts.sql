-- The layouts that the imports read. The import fields: Name (column of the import table),
-- TableField (column written directly), SaveName (column saved through BTimReg3), AllowNull, and
-- ValidateQuery (a query on the row's values as @Name that answers 0 when the value is invalid).
-- The message handlers: the handler's type for each TypeRef.
INSERT INTO uniadmin.adm_Layout (Name, Type, Content) VALUES
('TimTransImport', 'latData', 'Name|TableField|SaveName|AllowNull|ValidateQuery
EmployeeRef|EmployeeRef||False|
TransDate|TransDate||False|
Hours|Hours||False|SELECT CASE WHEN @Hours > 0 AND @Hours <= 24 THEN 1 ELSE 0 END
OrderRef|OrderRef||True|SELECT COUNT(*) FROM c..ORDRE WHERE Ordrenr = @OrderRef
Text||Text|True|'),
('TimTransImportInvoice', 'latData', 'Name|TableField|SaveName
ArticleRef|ArticleRef|
Quantity|Quantity|
Price|Price|'),
('TimTransImportPayroll', 'latData', 'Name|TableField|SaveName
GridColRef|GridColRef|
Quantity|Quantity|'),
('TimTransImportDuty', 'latData', 'Name|TableField|SaveName
Name|Name|'),
('TimTransImportMessages', 'latDx', 'TypeRef|HandlerAQN|InstanceParameter
1|Fennotor.Timereg.Data.Imports.MessageHandlers.XmlMessageHandler, Fennotor.Timereg.Data.Imports.MessageHandlers|
2|Fennotor.Timereg.Data.Imports.MessageHandlers.TestMessageHandler, Fennotor.Timereg.Data.Imports.MessageHandlers|');
