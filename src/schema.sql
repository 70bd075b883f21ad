CREATE TABLE IF NOT EXISTS dms_fileentityinfo (
    fileEntity_id VARCHAR(255) NOT NULL PRIMARY KEY
);
