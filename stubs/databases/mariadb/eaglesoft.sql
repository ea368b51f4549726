-- Stand-in for an Eaglesoft database: the tables that EaglesoftClient's SQL reads, with a few rows.
CREATE TABLE appointment (appointment_id INT, start_time DATETIME, patient_id INT, walkout_time DATETIME);
CREATE TABLE appointment_provider (appointment_id INT, provider_id VARCHAR(10));
CREATE TABLE patient (patient_id INT, practice_id INT, responsible_party INT, first_name VARCHAR(40), last_name VARCHAR(40),
  preferred_name VARCHAR(40), email_address VARCHAR(80), cell_phone VARCHAR(20), home_phone VARCHAR(20),
  work_phone VARCHAR(20), ext VARCHAR(10), birth_date DATE, first_visit_date DATE, receive_email CHAR(1), patient_status CHAR(1));
CREATE TABLE provider (provider_id VARCHAR(10), first_name VARCHAR(40), last_name VARCHAR(40));

INSERT INTO provider VALUES ('DDS1', 'Uma', 'Vance'), ('HYG1', 'Walt', 'Xu');
INSERT INTO patient VALUES
  (50, 1, 50, 'Yara', 'Zane', 'Y', 'yara@example.com', '5555050', '', '', '', '1981-01-01', '2017-07-07', 'Y', 'Y'),
  (51, 1, 50, 'Zed', 'Zane', '', '', '', '5555051', '', '', DATE_SUB(CURDATE(), INTERVAL 9 YEAR), '2021-01-01', 'N', 'Y'),
  (52, 1, 52, 'Abe', 'Ames', '', 'abe@example.com', '', '', '', '', '1950-05-05', '2010-10-10', 'Y', 'N');
INSERT INTO appointment VALUES
  (60, '2025-06-10 09:00:00', 50, '2025-06-10 10:00:00'),
  (61, '2025-06-10 11:00:00', 51, '2025-06-10 12:00:00'),
  (62, '2025-06-10 13:00:00', 52, '2025-06-10 14:00:00');
INSERT INTO appointment_provider VALUES (60, 'DDS1'), (60, 'HYG1'), (61, 'HYG1');

CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT ON eaglesoft.* TO 'valdavik'@'localhost';
