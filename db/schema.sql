-- The tables and procedure that the agents read and write.

-- The files of the data folder configuration (DataFolderConfigurationService).
CREATE TABLE IF NOT EXISTS DataFolderFile (
  FileName VARCHAR(255) NOT NULL,
  Extension VARCHAR(16) NOT NULL,
  IsCorrupt TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (FileName, Extension, IsCorrupt)
);

-- The ID formats of table columns (FormattingService).
CREATE TABLE IF NOT EXISTS ColumnFormat (
  TableName VARCHAR(64) NOT NULL,
  ColumnName VARCHAR(64) NOT NULL,
  Mask VARCHAR(64) NOT NULL,
  PRIMARY KEY (TableName, ColumnName)
);

-- The terms that replace raw descriptions (FormattingService).
CREATE TABLE IF NOT EXISTS Terminology (
  RawDescription VARCHAR(100) NOT NULL PRIMARY KEY,
  Description VARCHAR(100) NOT NULL
);

-- The log (Sage.Logging.LogEntry).
CREATE TABLE IF NOT EXISTS Log (
  LogId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Message VARCHAR(1000) NOT NULL,
  LogType VARCHAR(20) NOT NULL,
  Severity VARCHAR(20) NOT NULL,
  Details LONGTEXT NULL,
  DetailsStyleSheetId VARCHAR(50) NULL,
  CreatedOn DATETIME NOT NULL
);

-- One row with a column for each column of that table that has a default, holding it.
DROP PROCEDURE IF EXISTS sp_getDefaultValues;
DELIMITER //
CREATE PROCEDURE sp_getDefaultValues(IN TableName VARCHAR(64))
BEGIN
  DECLARE defaults TEXT;
  SET SESSION group_concat_max_len = 1000000;
  SELECT GROUP_CONCAT(CONCAT(COLUMN_DEFAULT, ' AS `', REPLACE(COLUMN_NAME, '`', '``'), '`') ORDER BY ORDINAL_POSITION)
    INTO defaults
    FROM information_schema.COLUMNS
    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = TableName
      AND COLUMN_DEFAULT IS NOT NULL AND COLUMN_DEFAULT <> 'NULL';
  SET @defaultsQuery = CONCAT('SELECT ', IFNULL(defaults, 'NULL AS `NoDefaults`'));
  PREPARE defaultsStatement FROM @defaultsQuery;
  EXECUTE defaultsStatement;
  DEALLOCATE PREPARE defaultsStatement;
END //
DELIMITER ;
