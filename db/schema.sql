-- Schema shared by the desktop program (001_RalveDor) and the mobile gateway (002_MelroliaMobileGateway).
-- Load as MariaDB root through the local socket: mysql < db/schema.sql
-- It creates the database `melrolia` and the user melrolia/melrolia that both programs use on 127.0.0.1.
CREATE DATABASE IF NOT EXISTS melrolia CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'melrolia'@'127.0.0.1' IDENTIFIED BY 'melrolia';
CREATE USER IF NOT EXISTS 'melrolia'@'localhost' IDENTIFIED BY 'melrolia';
GRANT ALL PRIVILEGES ON *.* TO 'melrolia'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'melrolia'@'localhost' WITH GRANT OPTION;
USE melrolia;
