-- The terminal's database, its user and the tables that the start reads; run as the database's root
CREATE DATABASE IF NOT EXISTS Terminal_FMCG;
CREATE USER IF NOT EXISTS 'AldaFen'@'localhost' IDENTIFIED BY '<db-password>';
GRANT ALL ON Terminal_FMCG.* TO 'AldaFen'@'localhost';
USE Terminal_FMCG;
CREATE TABLE IF NOT EXISTS UpdateAvail (UpdateComponent VARCHAR(64) PRIMARY KEY, LastUpdateRecived DATETIME, LastUpdatedID INT);
CREATE TABLE IF NOT EXISTS Formulas (BarFormula VARCHAR(255));
CREATE TABLE IF NOT EXISTS WaiterOMRConfig (ConfigOption VARCHAR(64) PRIMARY KEY, Value VARCHAR(255));
INSERT IGNORE INTO UpdateAvail VALUES ('DBVersion', NOW(), 565);
