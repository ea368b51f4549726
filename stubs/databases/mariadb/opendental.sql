-- Stand-in for an Open Dental database: the tables the OpenDentBusiness stand-in reads, with a
-- few rows. AptStatus 2 is Complete; PatStatus 0 is Patient; PreferContactMethod 1 is DoNotCall,
-- 2 HmPhone, 3 WkPhone, 4 WirelessPh.
CREATE TABLE appointment (
  AptNum BIGINT PRIMARY KEY, PatNum BIGINT, ProvNum BIGINT, ClinicNum BIGINT, AptStatus INT,
  AptDateTime DATETIME, DateTStamp DATETIME);
CREATE TABLE patient (
  PatNum BIGINT PRIMARY KEY, LName VARCHAR(40), FName VARCHAR(40), Preferred VARCHAR(40),
  HmPhone VARCHAR(20), WkPhone VARCHAR(20), WirelessPhone VARCHAR(20), Email VARCHAR(80),
  Birthdate DATE, DateFirstVisit DATE, PatStatus INT, PreferContactMethod INT, DateTStamp DATETIME);
CREATE TABLE provider (
  ProvNum BIGINT PRIMARY KEY, FName VARCHAR(40), MI VARCHAR(10), LName VARCHAR(40), Suffix VARCHAR(10), IsHidden TINYINT);

INSERT INTO provider VALUES (1, 'Iris', 'J', 'King', 'DMD', 0), (2, 'Hid', '', 'Den', '', 1);
INSERT INTO patient VALUES
  (10, 'Adams', 'Amy', 'Ames', '5551010', NULL, '5551011', 'amy@example.com', '1985-02-02', '2016-01-01', 0, 4, '2025-06-10 09:00:00'),
  (11, 'Baker', 'Ben', NULL, '5551110', NULL, NULL, NULL, '1970-07-07', NULL, 0, 1, '2025-06-10 09:00:00'),
  (12, 'Cole', 'Cat', NULL, NULL, '5551210', NULL, NULL, DATE_SUB(CURDATE(), INTERVAL 8 YEAR), NULL, 0, 0, '2025-06-10 09:00:00'),
  (13, 'Drew', 'Dan', NULL, NULL, NULL, '5551310', NULL, '1960-03-03', NULL, 2, 0, '2025-06-10 09:00:00');
INSERT INTO appointment VALUES
  (100, 10, 1, 0, 2, '2025-06-10 10:00:00', '2025-06-10 11:00:00'),
  (101, 11, 1, 3, 2, '2025-06-10 11:00:00', '2025-06-10 12:00:00'),
  (102, 10, 2, 0, 2, '2025-06-10 12:00:00', '2025-06-10 13:00:00'),
  (103, 10, 1, 0, 1, '2025-06-20 09:00:00', '2025-06-10 13:00:00'),
  (104, 13, 1, 0, 2, '2025-06-10 14:00:00', '2025-06-10 15:00:00'),
  (105, 10, 1, 0, 2, '2025-05-20 10:00:00', '2025-05-20 11:00:00');

CREATE USER IF NOT EXISTS 'opendental'@'localhost' IDENTIFIED BY 'opendental-password';
GRANT SELECT ON opendental.* TO 'opendental'@'localhost';
