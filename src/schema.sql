-- The sequence table that SequenceGenerator reads and writes (MariaDB).
CREATE TABLE IF NOT EXISTS VALRELIO_SEQUENCE (
    NAME varchar(200) NOT NULL PRIMARY KEY,
    VALUE bigint NOT NULL
);
