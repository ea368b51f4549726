-- Stand-in for the Mitchell Manager SE shop database (schema SM; makes and models are in DMV.sql):
-- the tables that MitchellManagerSEClient's SQL reads, with a few rows. Its SQL is SQL Server's
-- where it uses TOP or + on text; those queries don't run here.
CREATE TABLE DbVersion (DbVersionId INT, DbVersionNumber VARCHAR(20));
CREATE TABLE ScheduleStatus (StatusId INT, Code VARCHAR(40), IsActive BIT);
CREATE TABLE Schedule (ScheduleId INT, CustId VARCHAR(10), RepairOrderId VARCHAR(10), StatusId INT,
  PrimaryCustomerPhoneId INT, StartDate DATETIME, Subject VARCHAR(80), EmployeeId VARCHAR(10));
CREATE TABLE Employee (EmployeeId VARCHAR(10), FirstName VARCHAR(40), LastName VARCHAR(40));
CREATE TABLE Customers (CustId VARCHAR(10), FirstName VARCHAR(40), LastName VARCHAR(40), EmailAddress VARCHAR(80),
  FirstVisited DATETIME, IsDeleted BIT, IncludeInCRMCampaign BIT, timestamp BIGINT);
CREATE TABLE CustomerPhones (CustID VARCHAR(10), PhoneId INT);
CREATE TABLE PhoneNum (PhoneId INT, PhoneNum VARCHAR(20), Ext VARCHAR(10), PhoneDescId INT);
CREATE TABLE PhoneDesc (PhoneDescId INT, Description VARCHAR(40));
CREATE TABLE RepairOrder (RepairOrderId VARCHAR(10), VehicleId VARCHAR(10), CustId VARCHAR(10), OrderTotal VARCHAR(20),
  RepairOrderPhaseId INT, DatePosted DATETIME, PrintedDate DATETIME, TimeIn DATETIME, TimeOut DATETIME,
  OdometerIn VARCHAR(10), OdometerOut VARCHAR(10));
CREATE TABLE RepairOrderTechs (RepairOrderId VARCHAR(10), TechnicianId VARCHAR(10), TechRoleId INT);
CREATE TABLE Vehicle (VehicleID VARCHAR(10), CustId VARCHAR(10), Year VARCHAR(4), MakeId INT, SubModelId INT,
  VIN VARCHAR(20), Color VARCHAR(20), MilesPerDay INT, Odometer1 INT, LastinDate DATETIME, timestamp BIGINT);

INSERT INTO DbVersion VALUES (1, '7.2.0'), (2, '7.3.1');
INSERT INTO ScheduleStatus VALUES (1, 'OPEN', 1), (2, 'CONFIRMED', 1), (3, 'CONFIRMED BY VALDAVIK', 1), (4, 'CANCELLED', 1), (5, 'OLD', 0);
INSERT INTO Employee VALUES ('EM1', 'Ned', 'Nash'), ('EM2', 'Ora', 'Otis');
INSERT INTO Customers VALUES ('MC1', 'Max', 'Mills', 'max@example.com', '2018-02-02', 0, 1, 1001),
  ('MC2', 'Nia', 'Noel', '', '2019-03-03', 0, 0, 1002), ('MC3', 'Old', 'Ones', 'old@example.com', '2010-01-01', 1, 1, 1003);
INSERT INTO PhoneDesc VALUES (1, 'Cell'), (2, 'Home'), (3, 'Work');
INSERT INTO PhoneNum VALUES (1, '5556001', '', 1), (2, '5556002', '', 2), (3, '5556003', '12', 3);
INSERT INTO CustomerPhones VALUES ('MC1', 1), ('MC2', 2), ('MC2', 3);
INSERT INTO Schedule VALUES (5001, 'MC1', 'RO9', 1, 1, '2025-06-13 09:00:00', 'Oil change', 'EM1'),
  (5002, 'MC2', NULL, 2, 2, '2025-06-15 10:00:00', 'Brakes', NULL);
INSERT INTO RepairOrder VALUES
  ('RO1', 'V1', 'MC1', '120.50', 5, '2025-06-10 09:00:00', '2025-06-10 09:30:00', '2025-06-10 08:00:00', '2025-06-10 10:00:00', '41000', '41010'),
  ('RO2', 'V1', 'MC1', '80.00', 5, NULL, NULL, DATE_SUB(NOW(), INTERVAL 30 DAY), DATE_SUB(NOW(), INTERVAL 30 DAY), '45000', '0'),
  ('RO3', 'V2', 'MC2', '99.00', 8, NULL, NULL, '2025-06-10 08:00:00', '2025-06-10 10:00:00', '1000', '1000');
INSERT INTO RepairOrderTechs VALUES ('RO1', 'EM2', 2), ('RO1', 'EM1', 1);
INSERT INTO Vehicle VALUES ('V1', 'MC1', '2015', 1, 1, '1FTEX1', 'Blue', 30, 45000, '2025-06-10', 2001),
  ('V2', 'MC2', '', 1, 1, '', 'Red', 20, 1000, '2025-06-10', 2002);

CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT, UPDATE ON SM.* TO 'valdavik'@'localhost';
