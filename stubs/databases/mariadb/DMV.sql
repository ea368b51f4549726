-- The makes and models that the Mitchell Manager SE stand-in database (SM.sql) refers to.
CREATE TABLE Make (MakeId INT, Name VARCHAR(40));
CREATE TABLE SubModel (SubModelId INT, ModelId INT);
CREATE TABLE Model (ModelId INT, Name VARCHAR(40));
INSERT INTO Make VALUES (1, 'Ford');
INSERT INTO SubModel VALUES (1, 1);
INSERT INTO Model VALUES (1, 'F-150');
CREATE USER IF NOT EXISTS 'valdavik'@'localhost' IDENTIFIED BY 'odbc-1001';
GRANT SELECT ON DMV.* TO 'valdavik'@'localhost';
