-- Timereg's tables that the imports use, in the client database (t) and the year database (ty).
-- Loading it empties them.
DROP DATABASE IF EXISTS t;
CREATE DATABASE t;
-- Row 1 locks the transaction import, row 2 the message import
CREATE TABLE t.Import_Status (ID INT PRIMARY KEY, Locked TINYINT, UniUserId INT, UserPcName VARCHAR(100), LastEdit DATETIME);
INSERT INTO t.Import_Status (ID, Locked) VALUES (1, 0), (2, 0);
CREATE TABLE t.Import_TransMain (ID INT AUTO_INCREMENT PRIMARY KEY, Import_ParentRef INT, EmployeeRef INT, TransDate DATETIME,
  Hours DECIMAL(10,2), OrderRef INT, Text VARCHAR(255), Import_DutyRef INT, ApprovalUserAgent VARCHAR(50), ApprovalUserName VARCHAR(100),
  TransMainRef INT, Status INT DEFAULT 0, ImportStatusMessage TEXT);
CREATE TABLE t.Import_TransInvoice (ID INT AUTO_INCREMENT PRIMARY KEY, Import_TransMainRef INT, TransInvoiceRef INT,
  ArticleRef VARCHAR(30), Quantity DECIMAL(10,2), Price DECIMAL(10,2));
CREATE TABLE t.Import_TransPayroll (ID INT AUTO_INCREMENT PRIMARY KEY, Import_TransMainRef INT, TransPayrollRef INT,
  GridColRef INT, Quantity DECIMAL(10,2));
CREATE TABLE t.Import_Duty (ID INT AUTO_INCREMENT PRIMARY KEY, ImportExternalID VARCHAR(50), DutyRef INT, Name VARCHAR(100));
CREATE TABLE t.Duty (ID INT PRIMARY KEY, Name VARCHAR(100));
CREATE TABLE t.Import_Message (ID INT AUTO_INCREMENT PRIMARY KEY, TypeRef INT, Data TEXT, Status INT DEFAULT 0, ImportStatusMessage TEXT, DateImported DATETIME);
-- The payroll grid columns
CREATE TABLE t.Payroll (ID INT PRIMARY KEY, Name VARCHAR(100));
INSERT INTO t.Payroll VALUES (1, 'Timer'), (2, 'Overtid 50%');
CREATE TABLE t.MSSettings (SKey VARCHAR(100) PRIMARY KEY, SValue VARCHAR(255));
CREATE TABLE t.SC_OrdreHead (uniOrdreNo INT PRIMARY KEY, HiddenFinishDate DATETIME, OrderStatus INT, FinishedOrderDate DATETIME,
  MainResponsibleOnMobil VARCHAR(100), FinishedOrder INT);

DROP DATABASE IF EXISTS ty;
CREATE DATABASE ty;
CREATE TABLE ty.`System` (IsYearEnded TINYINT, HasImportedData TINYINT);
INSERT INTO ty.`System` VALUES (0, 1);
CREATE TABLE ty.TransMain (ID INT PRIMARY KEY, ParentRef INT, EmployeeRef INT, TransDate DATETIME, Hours DECIMAL(10,2), OrderRef INT,
  Text VARCHAR(255), DutyRef INT, RegDateAndTime DATETIME, GroupArchiveRef INT, GroupInvoiceRef INT, GroupPayrollRef INT);
CREATE TABLE ty.TransInvoice (ID INT PRIMARY KEY, TransMainRef INT, ArticleRef VARCHAR(30), Quantity DECIMAL(10,2), Price DECIMAL(10,2));
CREATE TABLE ty.TransPayroll (ID INT PRIMARY KEY, TransMainRef INT, GridColRef INT, Quantity DECIMAL(10,2));
