-- Stand-in for a Dentrix Enterprise database: the tables that DentrixEnterpriseClient's SQL reads,
-- with a few rows. Clinic 1 is the location the tests use.
CREATE TABLE DDB_RSC_BASE (RSCID INT, URSCID INT, RSCDB INT, RSCTYPE INT, DefaultClinic INT, NAME_LAST VARCHAR(40), NAME_FIRST VARCHAR(40));
CREATE TABLE DDB_APPT_BASE (APPTID INT, APPTDB INT, PATID INT, PATDB INT, OPID INT, OPDB INT, STATUS INT,
  PRPROVID INT, PRPROVDB INT, TIME_HOUR INT, TIME_MINUTE INT, APPTDATE DATE, DDB_LAST_MOD DATETIME);
CREATE TABLE DDB_PAT_BASE (PATID INT, PATDB INT, GUARID INT, GUARDB INT, FIRSTNAME VARCHAR(40), LASTNAME VARCHAR(40),
  PREFNAME VARCHAR(40), EMAILADDRESS VARCHAR(80), HOMEPHONE VARCHAR(20), WKPHONE VARCHAR(20), WKEXT VARCHAR(10),
  OTHERPHONE VARCHAR(20), BIRTHDATE DATE, FIRSTVISITDATE DATE, PrivacyFlags INT, STATUS INT);
CREATE TABLE DDB_GLOBAL_SETTING_BASE (MajorDBVer INT, MinorDBVer INT, ReleaseDBVer INT, BuildDBVer INT);

INSERT INTO DDB_GLOBAL_SETTING_BASE VALUES (8, 0, 5, 100), (9, 1, 0, 200);
-- Operatories 10 (clinic 1) and 11 (clinic 2), and providers 20 and 21.
INSERT INTO DDB_RSC_BASE VALUES (10, 10, 1, 2, 1, 'Op', 'One'), (11, 11, 1, 2, 2, 'Op', 'Two'),
  (20, 20, 1, 1, 1, 'Ortiz', 'Olga'), (21, 21, 1, 1, 1, 'Park', 'Pat');
INSERT INTO DDB_PAT_BASE VALUES
  (30, 1, 30, 1, 'Quinn', 'Reyes', 'Q', 'quinn@example.com', '5554030', '', '', '', '1984-04-04', '2019-09-09', 0, 1),
  (31, 1, 31, 1, 'Rosa', 'Stone', '', '', '', '5554031', '7', '', '1979-07-07', '2018-08-08', 8, 1),
  (32, 1, 32, 1, 'Sam', 'Todd', '', 'sam@example.com', '5554032', '', '', '', '1990-01-01', NULL, 0, 2);
INSERT INTO DDB_APPT_BASE VALUES
  (40, 1, 30, 1, 10, 1, 150, 20, 1, 9, 15, '2025-06-10', '2025-06-10 10:00:00'),
  (41, 1, 31, 1, 10, 1, 150, 21, 1, 10, 0, '2025-06-10', '2025-06-10 11:00:00'),
  (42, 1, 32, 1, 10, 1, 150, 20, 1, 11, 0, '2025-06-10', '2025-06-10 12:00:00'),
  (43, 1, 30, 1, 11, 1, 150, 20, 1, 12, 0, '2025-06-10', '2025-06-10 13:00:00'),
  (44, 1, 30, 1, 10, 1, 100, 20, 1, 13, 0, '2025-06-10', '2025-06-10 14:00:00');

CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT ON dentrix_enterprise.* TO 'valdavik'@'localhost';
