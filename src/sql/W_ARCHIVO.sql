-- Archivos que leen Utils.GetFileFromBD, GetFileBytesFromBD y ReadExcelFromDB:
-- los bytes en ARCHIVO, o la dirección del blob en URL_BLOB.
CREATE TABLE IF NOT EXISTS W_ARCHIVO (
    C_ARCHIVO VARCHAR(100) NOT NULL PRIMARY KEY,
    ARCHIVO LONGBLOB NULL,
    URL_BLOB VARCHAR(500) NULL,
    NOMBRE_ARCHIVO VARCHAR(260) NULL
);
