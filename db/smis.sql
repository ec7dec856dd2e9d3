-- The tables the server reads: settings (B_CZCS) and the task class mapping (DP_FSYSB).
CREATE TABLE IF NOT EXISTS B_CZCS (
    PK integer PRIMARY KEY,
    ZMLM text,
    CSDM text,
    CSZ text
);

CREATE TABLE IF NOT EXISTS DP_FSYSB (
    BCID text,
    SERVICETYPE text,
    DESCRIPTION text,
    FILENAME text,
    CLASSNAME text,
    PRIMARY KEY (BCID, SERVICETYPE)
);
