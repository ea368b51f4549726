-- Stand-in for a NAPA TRACS Enterprise database: the tables that NapaTracsEnterpriseClient's SQL
-- reads, with a few rows. Its flags are bits, read as True and False.
CREATE TABLE Shops (ShopId VARCHAR(10), ShopName VARCHAR(40), CityState VARCHAR(40));
CREATE TABLE Employees (EmployeeId VARCHAR(10), EmployeeName VARCHAR(40));
CREATE TABLE WorkOrders (WoNumber VARCHAR(10), Status VARCHAR(20), InvoicedOn DATETIME, CustomerId VARCHAR(10),
  ServiceWriterId VARCHAR(10), AppointmentId VARCHAR(10), ShopId VARCHAR(10));
CREATE TABLE Customers (CustomerId VARCHAR(10), IsCustomerActive BIT, AddedDate DATETIME, FirstName VARCHAR(40),
  LastName VARCHAR(40), CustomerName VARCHAR(80), CompanyName VARCHAR(80), PrimaryEmail VARCHAR(80), IsCustomerOKToEmail BIT);
CREATE TABLE Phones (CustomerId VARCHAR(10), PhoneNumber VARCHAR(20), PhoneDescription VARCHAR(20), IsPrimaryPhone VARCHAR(5));

INSERT INTO Shops VALUES ('S1', 'Main St', 'Springfield, IL'), ('S2', 'Elm St', 'Shelbyville, IL');
INSERT INTO Employees VALUES ('W1', 'Pam Writer');
INSERT INTO Customers VALUES ('N1', 1, '2016-06-06', 'Pia', 'Pratt', NULL, NULL, 'pia@example.com', 1),
  ('N2', 1, '2017-07-07', 'Quin', 'Quade', NULL, NULL, 'quin@example.com', 0),
  ('N3', 1, '2018-08-08', NULL, NULL, NULL, 'Rig Co', 'rig@example.com', 1);
INSERT INTO Phones VALUES ('N1', '5557001', 'Home', 'False'), ('N1', '5557002', 'Cell', 'True');
INSERT INTO WorkOrders VALUES
  ('WO1', 'Invoice', '2025-06-10 10:00:00', 'N1', 'W1', NULL, 'S1'),
  ('WO2', 'Invoice', '2025-06-10 11:00:00', 'N2', 'W1', NULL, 'S1'),
  ('WO3', 'Invoice', '2025-06-10 12:00:00', 'N3', NULL, NULL, 'S2'),
  ('WO4', 'Estimate', '2025-06-10 13:00:00', 'N1', 'W1', NULL, 'S1'),
  ('WO5', 'Invoice', DATE_SUB(NOW(), INTERVAL 2 DAY), 'N1', 'W1', NULL, 'S1');

CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT ON napa_enterprise.* TO 'valdavik'@'localhost';
