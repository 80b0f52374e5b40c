-- The access log that AnalyticsService's SQL reads, in its plainest form (its posts are in dbo.post, dbo.sql).
CREATE SCHEMA IF NOT EXISTS analytics;

CREATE TABLE IF NOT EXISTS analytics.vlogacesso (
    idacesso bigserial PRIMARY KEY,
    idloja bigint NOT NULL,
    data timestamptz NOT NULL DEFAULT now(),
    elapsedtimeinmiliseconds bigint,
    area text,
    controller text,
    "action" text,
    httpstatuscode integer,
    browser text,
    mobile boolean,
    contenttype text,
    usuariologado text,
    iphost text,
    ambiente text,
    idpost bigint NOT NULL DEFAULT 0,
    url text
);
