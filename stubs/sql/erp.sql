-- Stand-in for the ERP's own tables: users, clients and the layout store (uniadmin), the client
-- database c (orders, customers, contacts, number series), the year database y (dimensions), and
-- the approval groups of the BTimApproval stand-in. Loaded after Timereg's schema.
DROP DATABASE IF EXISTS uniadmin;
CREATE DATABASE uniadmin;
CREATE TABLE uniadmin.adm_User (ID INT PRIMARY KEY, Name VARCHAR(100));
CREATE TABLE uniadmin.adm_Client (number INT, year INT, PRIMARY KEY (number, year));
CREATE TABLE uniadmin.adm_Layout (Name VARCHAR(100) PRIMARY KEY, Type VARCHAR(20), Content TEXT);
INSERT INTO uniadmin.adm_User VALUES (1, 'Administrator'), (2, 'Kari Nordmann');
INSERT INTO uniadmin.adm_Client VALUES (1, 2025), (1, 2026);

DROP DATABASE IF EXISTS c;
CREATE DATABASE c;
-- Series (Modul, Type, Serie): 3,1,1 orders; 3,7,3 customers; 3,8,4 name links
CREATE TABLE c.NrSerie (Modul INT, Type INT, Serie INT, NextNo INT, PRIMARY KEY (Modul, Type, Serie));
INSERT INTO c.NrSerie VALUES (3, 1, 1, 1000), (3, 7, 3, 10000), (3, 8, 4, 1);
CREATE TABLE c.ORDRE (Ordrenr INT PRIMARY KEY, Kontonr INT, dim1 INT, Tekst VARCHAR(100), ms_avsluttet INT, Userdefined_1 VARCHAR(100));
CREATE TABLE c.ORDRELINJE (ID INT AUTO_INCREMENT PRIMARY KEY, Ordrenr INT, Linjenr INT, Artikkelnr VARCHAR(30), Tekst VARCHAR(100), Antall DECIMAL(18,2), Pris DECIMAL(18,2));
CREATE TABLE c.OrderContract (ID INT AUTO_INCREMENT PRIMARY KEY, Dim1 INT, FinishDate DATETIME);
CREATE TABLE c.DEBITOR (Kontonr INT PRIMARY KEY, NameID INT, Orgnr VARCHAR(20), Userdefined_1 VARCHAR(100));
CREATE TABLE c.c_Name (ID INT PRIMARY KEY, Name VARCHAR(100));
CREATE TABLE c.c_Contacts (ID INT AUTO_INCREMENT PRIMARY KEY, FK_Type INT, FK_ID INT, NameLink INT, Name VARCHAR(100), Title VARCHAR(50));
CREATE TABLE c.c_Address (ID INT AUTO_INCREMENT PRIMARY KEY, NameLink INT, Address VARCHAR(100), Zip VARCHAR(10), City VARCHAR(50));
CREATE TABLE c.c_Phone (ID INT AUTO_INCREMENT PRIMARY KEY, NameLink INT, Type VARCHAR(10), Number VARCHAR(30));
CREATE TABLE c.c_email (ID INT AUTO_INCREMENT PRIMARY KEY, NameLink INT, Email VARCHAR(100));

DROP DATABASE IF EXISTS y;
CREATE DATABASE y;
CREATE TABLE y.Dimensjon (ID INT AUTO_INCREMENT PRIMARY KEY, DimType INT, DimTall INT, Navn VARCHAR(100), Userdefined_1 VARCHAR(100));

CREATE TABLE ty.GroupArchive (ID INT AUTO_INCREMENT PRIMARY KEY, Created DATETIME, UserAgent VARCHAR(50), UserName VARCHAR(100));
