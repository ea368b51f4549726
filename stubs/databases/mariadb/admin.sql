-- Stand-in for the Dentrix practice database: the views and the procedure that DentrixClient's
-- SQL reads, with a few rows. The developer user's password is the one the cloud stand-in keeps
-- for the secret dentrix/YOUR_DDP_USER_ID.
CREATE TABLE patient (
  patient_id VARCHAR(10) PRIMARY KEY, guar_id VARCHAR(10), first_name VARCHAR(40), last_name VARCHAR(40),
  preferred_name VARCHAR(40), email VARCHAR(80), mobile_phone VARCHAR(20), home_phone VARCHAR(20),
  work_phone VARCHAR(20), work_ext VARCHAR(10), other_phone VARCHAR(20), birth_date DATE,
  first_visit_date DATE, privacy_flags VARCHAR(4), status VARCHAR(4));
CREATE TABLE appointment (
  appointment_id VARCHAR(10) PRIMARY KEY, status_id VARCHAR(6), patient_id VARCHAR(10), provider_id VARCHAR(10),
  appointment_date DATE, start_hour VARCHAR(2), start_minute VARCHAR(2), modified_time_stamp DATETIME);
CREATE TABLE provider (
  provider_id VARCHAR(10) PRIMARY KEY, first_name VARCHAR(40), mi VARCHAR(20), last_name VARCHAR(40), suffix VARCHAR(10));

CREATE VIEW v_patient AS SELECT * FROM patient;
CREATE VIEW v_appointment AS SELECT * FROM appointment;
CREATE PROCEDURE sp_getallproviders() SELECT provider_id, first_name, mi, last_name, suffix FROM provider;

INSERT INTO provider VALUES
  ('DR1', 'Ann', 'B', 'Lee', 'DDS'),
  ('DR2', 'Carl', '', 'Moss', '');
INSERT INTO patient VALUES
  ('P1', 'P1', 'Dana', 'Smith', 'Dee', 'dana@example.com', '5550001', '5550002', '', '', '', '1980-04-02', '2015-06-01', '0', '1'),
  ('P2', 'P3', 'Evan', 'Jones', '', '', '', '', '', '', '', DATE_SUB(CURDATE(), INTERVAL 10 YEAR), '2020-01-15', '0', '1'),
  ('P3', 'P3', 'Faye', 'Jones', '', 'faye@example.com', '', '5550003', '', '', '', '1975-09-09', '2012-03-03', '0', '1'),
  ('P4', 'P4', 'Gus', 'Brown', '', 'gus@example.com', '5550004', '', '', '', '', '1990-01-01', '2018-08-08', '0', '2');
INSERT INTO appointment VALUES
  ('A1', '150', 'P1', 'DR1', '2025-06-10', '9', '30', '2025-06-10 10:00:00'),
  ('A2', '150', 'P2', 'DR2', '2025-06-10', '14', '5', '2025-06-10 15:00:00'),
  ('A3', '100', 'P3', 'DR1', '2025-06-10', '11', '0', '2025-06-10 12:00:00'),
  ('A4', '150', 'P4', 'DR1', '2025-06-10', '16', '0', '2025-06-10 17:00:00'),
  ('A5', '150', 'P1', 'DR1', '2025-05-01', '9', '0', '2025-05-01 10:00:00');

CREATE USER IF NOT EXISTS 'YOUR_DDP_USER_ID'@'localhost' IDENTIFIED BY 'ddp-password-1001';
GRANT SELECT, EXECUTE ON admin.* TO 'YOUR_DDP_USER_ID'@'localhost';
