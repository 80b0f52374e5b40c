-- The payments tables that the ZenvaTia table services' SQL reads and writes, in their plainest form.
-- The keys are unique (the services catch duplicate-key error 23505); timestamps and the client and
-- account status take these defaults where an INSERT leaves them out.
CREATE SCHEMA IF NOT EXISTS zenvatia;

CREATE TABLE IF NOT EXISTS zenvatia.client (
    clientid text PRIMARY KEY,
    name text,
    status text DEFAULT 'ACTIVE',
    createdtimestamp timestamptz NOT NULL DEFAULT now(),
    updatedtimestamp timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS zenvatia.account (
    accountid text PRIMARY KEY,
    clientid text,
    name text,
    username text,
    email text,
    taxid text,
    password text,
    phonenumber text,
    status text DEFAULT 'ACTIVE',
    wisetargetaccountid integer NOT NULL DEFAULT 0,
    iban text,
    createdtimestamp timestamptz NOT NULL DEFAULT now(),
    updatedtimestamp timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS zenvatia."order" (
    txid text PRIMARY KEY,
    sourcecurrency text,
    sourceamount numeric,
    targetcurrency text,
    targetamount numeric,
    emv text,
    status text,
    createtimestamp timestamptz NOT NULL DEFAULT now(),
    updatetimestamp timestamptz NOT NULL DEFAULT now(),
    merchanttaxid text,
    efxamountbrl numeric,
    ioftaxamountbrl numeric,
    efxtaxamountbrl numeric,
    localtaxamountbrl numeric,
    localtaxamount numeric,
    expiresin timestamptz,
    errordescription text,
    errorcode text,
    e2eid text,
    profileid integer,
    merchanttransferquoteid text,
    merchanttargetaccountid integer,
    merchanttransferid integer,
    internaltransferquoteid text,
    pixprovider text,
    efxprovider text,
    clientid text,
    accountid text,
    orderamounttotalbrl numeric,
    efxrateamountbrl numeric
);

CREATE TABLE IF NOT EXISTS zenvatia.pixout (
    clientrequestid text PRIMARY KEY,
    sourcecurrency text,
    sourceamount numeric,
    targetcurrency text,
    targetamount numeric,
    emv text,
    status text,
    createtimestamp timestamptz NOT NULL DEFAULT now(),
    updatetimestamp timestamptz NOT NULL DEFAULT now(),
    merchanttaxid text,
    errordescription text,
    errorcode text,
    e2eid text,
    profileid integer,
    internaltransferquoteid text,
    internaltargetaccountid integer,
    internaltransferid integer,
    pixprovider text,
    efxprovider text,
    clientid text,
    accountid text
);

CREATE TABLE IF NOT EXISTS zenvatia.transfer (
    clientrequestid text PRIMARY KEY,
    clientid text,
    accountid text,
    createdtimestamp timestamptz NOT NULL DEFAULT now(),
    updatedtimestamp timestamptz NOT NULL DEFAULT now(),
    status text,
    profileid integer,
    merchanttransferquoteid text,
    merchanttargetaccountid integer,
    merchanttransferid integer,
    pixprovider text,
    efxprovider text,
    errordescription text,
    errorcode text
);
