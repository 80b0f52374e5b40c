-- The dbo tables that HomeEditionService's and AnalyticsService's SQL read and write, in their plainest form.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE IF NOT EXISTS dbo.editoria (
    ideditoria bigint PRIMARY KEY,
    idloja bigint NOT NULL,
    scripthome text,
    layouthome text,
    mostrarnomehome boolean NOT NULL DEFAULT false,
    updatetimestamp timestamptz
);

CREATE TABLE IF NOT EXISTS dbo.editoriapostedicaoconteudo (
    ideditoria bigint NOT NULL,
    idpost bigint NOT NULL,
    ordem integer NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.blococonteudoeditorial (
    idbloco bigint PRIMARY KEY,
    idloja bigint NOT NULL,
    nome text,
    cor text,
    script text,
    layout text,
    mostrarnomehome boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS dbo.blococonteudoeditorialpost (
    idbloco bigint NOT NULL,
    idpost bigint NOT NULL,
    ordem integer NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.post (
    idpost bigint PRIMARY KEY,
    titulo text
);
