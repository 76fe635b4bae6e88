-- Stand-in for the platform's database (host): only the tables and columns that the SQL in src/
-- names, with plain SQLite types (dates are TEXT). Not the product's schema. DBUtils runs this
-- once per process, on first use.

-- Workflow assignments (one per activity instance) and their approval assignments and items.
CREATE TABLE T_WF_ASSIGN
(
    FASSIGNID TEXT PRIMARY KEY,
    FPROCINSTID TEXT,
    FACTINSTID TEXT,
    FSTATUS TEXT
);

CREATE TABLE T_WF_APPROVALASSIGN
(
    FAPPROVALASSIGNID TEXT PRIMARY KEY,
    FASSIGNID TEXT
);

CREATE TABLE T_WF_APPROVALITEM
(
    FAPPROVALITEMID TEXT PRIMARY KEY,
    FAPPROVALASSIGNID TEXT,
    FRECEIVERID INTEGER,
    FSTATUS TEXT,
    FCOMPLETEDTIME TEXT
);

-- Users.
CREATE TABLE T_SEC_USER
(
    FUSERID INTEGER PRIMARY KEY,
    FNAME TEXT
);

-- Added signers: an add-sign assignment on an assignment, and its receivers' approval items.
CREATE TABLE T_WF_ADDSIGNASSIGN
(
    FADDSIGNASSIGNID TEXT PRIMARY KEY,
    FASSIGNID TEXT
);

CREATE TABLE T_WF_ADDSIGNRECEIVER
(
    FADDSIGNASSIGNID TEXT,
    FAPPROVALITEMID TEXT,
    FISORIGIN INTEGER NOT NULL DEFAULT 0
);

-- Locks on a bill (object type and key) while a share-centre process instance is created: one row
-- per bill, so a second insert for the same bill fails.
CREATE TABLE T_ASC_PROCINSTLOCKER
(
    FID INTEGER PRIMARY KEY,
    FOBJECTTYPEID TEXT NOT NULL,
    FOBJECTKEYVALUE TEXT NOT NULL,
    FCREATEDATE TEXT,
    FSTATE INTEGER NOT NULL DEFAULT 0,
    UNIQUE (FOBJECTTYPEID, FOBJECTKEYVALUE)
);

-- Print templates: note templates (object types) and Excel templates.
CREATE TABLE T_META_OBJECTTYPE
(
    FID TEXT PRIMARY KEY
);

CREATE TABLE T_BOS_EXCELPRINT
(
    FID TEXT PRIMARY KEY
);
