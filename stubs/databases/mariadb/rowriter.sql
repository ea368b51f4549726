-- Stand-in for an R.O. Writer database in its non-SQL-Server form, on MariaDB in its MSSQL
-- sql_mode (the connection string sets it), with the tables that ROWriterClient's SQL reads, a few
-- rows, and a Val function as that form's SQL has it.
CREATE FUNCTION Val(s VARCHAR(50)) RETURNS BIGINT DETERMINISTIC RETURN CAST(CAST(s AS DOUBLE) AS SIGNED);
CREATE TABLE HRO (RO_NO VARCHAR(10), CLOSED DATETIME, CUST_NO VARCHAR(10), WRITER VARCHAR(10), TOTAL VARCHAR(20),
  MILAGE VARCHAR(10), VEH_NO VARCHAR(10), STATUS CHAR(1));
CREATE TABLE Customer (CUST_NO VARCHAR(10), FNAME VARCHAR(40), LNAME VARCHAR(40), EMAIL VARCHAR(80), EMAIL2 VARCHAR(80),
  EMAIL3 VARCHAR(80), FIRST_VISIT DATETIME, AC1 VARCHAR(5), PHONE1 VARCHAR(12), AC2 VARCHAR(5), PHONE2 VARCHAR(12),
  AC3 VARCHAR(5), PHONE3 VARCHAR(12), AC4 VARCHAR(5), PHONE4 VARCHAR(12), AC5 VARCHAR(5), PHONE5 VARCHAR(12),
  AC6 VARCHAR(5), PHONE6 VARCHAR(12), NEW_LETTER CHAR(1));
CREATE TABLE Writer (WRITER VARCHAR(10), WRITER_NAM VARCHAR(40));
CREATE TABLE Tech (TECH VARCHAR(10), TECH_NAME VARCHAR(40));
CREATE TABLE Vehicle (VEH_NO VARCHAR(10), CUST_NO VARCHAR(10), Year VARCHAR(4), MAKE VARCHAR(10), MODEL VARCHAR(40),
  VIN VARCHAR(20), MILESPERDAY INT, MILAGE INT);
CREATE TABLE MakeName (MAKE VARCHAR(10), `DESC` VARCHAR(40));
CREATE TABLE Appoints (ROWID VARCHAR(10), CUST_NO VARCHAR(10), RO_NO VARCHAR(10), Status CHAR(1), DATE DATETIME,
  TIME VARCHAR(10), Technician VARCHAR(10));

INSERT INTO Writer VALUES ('WR1', 'Rex Writer');
INSERT INTO Tech VALUES ('T1', 'Tia Tech');
INSERT INTO MakeName VALUES ('TOY', 'Toyota');
INSERT INTO Customer VALUES
  ('101', 'Sid', 'Shaw', '', 'sid2@example.com', NULL, '2015-05-05', '(555)', '800-1001', '', '', '', '', '', '', '', '', '', '', ' '),
  ('102', 'Tess', 'Tate', 'tess@example.com', NULL, NULL, '2016-06-06', '', '12', '555', '8001002', '', '', '', '', '', '', '', '', 'X'),
  ('103', '', ' ', 'none@example.com', NULL, NULL, '2017-07-07', '555', '8001003', '', '', '', '', '', '', '', '', '', '', ' ');
INSERT INTO HRO VALUES
  ('RO1', '2025-06-10 10:00:00', '101', 'WR1', '150.5', '52000', 'VH1', 'C'),
  ('RO2', '2025-06-10 11:00:00', '102', 'NOBODY', '80', '0', 'VH2', 'C'),
  ('RO3', '2025-06-10 12:00:00', '101', 'WR1', '20', '52100', 'VH1', 'O'),
  ('RO4', DATE_SUB(NOW(), INTERVAL 30 DAY), '101', 'WR1', '60', '53000', 'VH1', 'C');
INSERT INTO Vehicle VALUES ('VH1', '101', '2012', 'TOY', 'Camry', 'JT1', 25, 53000), ('VH2', '102', '', '', '', '', 10, 0);
INSERT INTO Appoints VALUES ('AP1', '101', 'RO9', 'O', '2025-06-12', 'A09:30', 'T1'),
  ('AP2', '102', NULL, 'C', '2025-06-13', 'P02:00', NULL), ('AP3', '101', NULL, 'O', '2025-06-11', 'P03:00', 'T1');

CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT, EXECUTE ON rowriter.* TO 'valdavik'@'localhost';
