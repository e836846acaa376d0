-- SqlServerStub için MariaDB kurulumu (root ile, tekrar çalıştırılabilir): mariadb < kurulum.sql
CREATE DATABASE IF NOT EXISTS master;
CREATE DATABASE IF NOT EXISTS sys;
-- SQL Server'ın sys.databases / sys.views kataloglarının karşılıkları
CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.`databases` AS
  SELECT SCHEMA_NAME AS name, 'ONLINE' AS state_desc FROM information_schema.SCHEMATA;
CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.`views` AS
  SELECT TABLE_NAME AS name FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE();
-- SQL oturumu
CREATE USER IF NOT EXISTS 'priro'@'localhost' IDENTIFIED BY 'PriroTest1';
CREATE USER IF NOT EXISTS 'priro'@'127.0.0.1' IDENTIFIED BY 'PriroTest1';
ALTER USER 'priro'@'localhost' IDENTIFIED BY 'PriroTest1';
ALTER USER 'priro'@'127.0.0.1' IDENTIFIED BY 'PriroTest1';
GRANT ALL PRIVILEGES ON *.* TO 'priro'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'priro'@'127.0.0.1';
