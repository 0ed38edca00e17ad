-- Database EDTV2 of the SQL Server stand-in (stubs/sqlserver.py), made fresh from this file at each start.
-- BULKLOADDATABASEPASSWORD holds the local PostgreSQL password as plain text (the Obfuscation stand-in
-- hands it on unchanged); stubs/services.sh gives the postgres role this password.
CREATE TABLE ControlSource (SourceID INT PRIMARY KEY, Name NVARCHAR(100) COLLATE NOCASE);
CREATE TABLE SourceConfiguration (Name NVARCHAR(100) COLLATE NOCASE, Value NVARCHAR(4000), SourceID INT);
INSERT INTO ControlSource VALUES (1, 'EMISWebShredder'), (7, 'IM1TPPShredder');
INSERT INTO SourceConfiguration VALUES ('BULKLOADDATABASEPASSWORD', 'Im1TppLocal15', 7);
