-- SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): base of its PostgreSQL database.
--
-- CONVENTIONS for every stubs/SqlServer/*.sql file (loaded in name order by setup-db.sh; add yours as 10_*.sql, 20_*.sql...)
-- 1. Plain PostgreSQL. Identifiers unquoted, written in the code's spelling (CREATE TABLE Ahora_Sesion (IdDoc int ...)):
--    PostgreSQL folds them to lower case, matching is case-insensitive as with the ERP's collation, and the stand-in gives
--    result column names back as the batch text or these .sql files spell them (setup-db.sh keeps the spellings of these
--    files in table sql_spelling). A function writing names itself (xml) uses spelled(name) or xml_r(row_to_json(t)).
--    Types: int/smallint/bigint, boolean for bit, varchar/text for nvarchar, xml, timestamp for datetime, numeric,
--    bytea for varbinary. `Activo = 1` on a boolean works (operators below), so does inserting 0/1 into a boolean.
-- 2. A T-SQL stored procedure P is a PostgreSQL FUNCTION P whose parameters are named like the T-SQL ones without '@'
--    (iXML xml, oXML INOUT xml). OUTPUT parameters are INOUT. An `OUT RETURN_VALUE int` parameter, if present, is the
--    return status (else 0); an `OUT ROW_COUNT int` parameter, if present, is reported as the rows the procedure
--    affected (what ExecuteNonQuery returns). A parameter the caller leaves out takes its DEFAULT.
--    RETURNS TABLE(...) / RETURNS SETOF x gives one result set; RETURNS SETOF refcursor gives each returned cursor as one
--    result set, in order; a function with only INOUT/OUT parameters gives output values and no result set; a plain
--    scalar return value comes back as a one-row result set. The stand-in calls it with named arguments (name => value).
-- 3. Messages: RAISE NOTICE 'msg' -> info message (class 0, state 1, like PRINT); RAISE EXCEPTION 'msg' -> error class 16,
--    state 1, number 50000. USING HINT = 'class,state' (or 'class,state,number') sets them for either, so
--    RAISE NOTICE 'x' USING HINT = '12,2' is a non-aborting RAISERROR('x', 12, 2).
-- 4. Session: SUSER_SNAME() (current, impersonated login), ORIGINAL_LOGIN(), CONTEXT_INFO() (int), DB_NAME() read what the
--    stand-in sets (settings calnerel.login, calnerel.original_login, calnerel.context_info, calnerel.spid,
--    calnerel.db_name). Logins, for connecting and for EXECUTE AS LOGIN, are rows of sql_logins(name, password).

CREATE TABLE sql_logins (name varchar(128) PRIMARY KEY, password varchar(128) NOT NULL);

-- session values
CREATE FUNCTION suser_sname() RETURNS varchar LANGUAGE sql STABLE AS $$ SELECT current_setting('calnerel.login', true)::varchar $$;
CREATE FUNCTION original_login() RETURNS varchar LANGUAGE sql STABLE AS $$ SELECT current_setting('calnerel.original_login', true)::varchar $$;
CREATE FUNCTION context_info() RETURNS int LANGUAGE sql STABLE AS $$ SELECT nullif(current_setting('calnerel.context_info', true), '')::int $$;
CREATE FUNCTION db_name() RETURNS varchar LANGUAGE sql STABLE AS $$ SELECT coalesce(nullif(current_setting('calnerel.db_name', true), ''), current_database())::varchar $$;
CREATE FUNCTION host_name() RETURNS varchar LANGUAGE sql STABLE AS $$ SELECT current_setting('calnerel.server_name', true)::varchar $$;

-- T-SQL functions PostgreSQL lacks
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql VOLATILE AS $$ SELECT localtimestamp(3) $$;
CREATE FUNCTION sysdatetime() RETURNS timestamp LANGUAGE sql VOLATILE AS $$ SELECT localtimestamp $$;
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce($1, $2) $$;
CREATE FUNCTION len(text) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim($1)) $$;
CREATE FUNCTION charindex(text, text, int DEFAULT 1) RETURNS int LANGUAGE sql IMMUTABLE AS
  $$ SELECT CASE WHEN strpos(substr($2, $3), $1) = 0 THEN 0 ELSE strpos(substr($2, $3), $1) + $3 - 1 END $$;
CREATE FUNCTION newid() RETURNS uuid LANGUAGE sql VOLATILE AS $$ SELECT gen_random_uuid() $$;
CREATE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql VOLATILE AS $$ SELECT (now() AT TIME ZONE 'UTC')::timestamp(3) $$;
CREATE FUNCTION year(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(year FROM $1)::int $$;
CREATE FUNCTION month(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(month FROM $1)::int $$;
CREATE FUNCTION day(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(day FROM $1)::int $$;
CREATE FUNCTION replicate(text, int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT repeat($1, $2) $$;
CREATE FUNCTION space(int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT repeat(' ', $1) $$;
CREATE FUNCTION datalength(text) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT octet_length($1) $$;
CREATE FUNCTION datalength(bytea) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT octet_length($1) $$;
CREATE FUNCTION scope_identity() RETURNS numeric LANGUAGE plpgsql VOLATILE AS $$ BEGIN RETURN lastval(); EXCEPTION WHEN OTHERS THEN RETURN NULL; END $$;
CREATE FUNCTION dateadd(part text, n numeric, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT d + n * CASE lower(part) WHEN 'year' THEN interval '1 year' WHEN 'yy' THEN interval '1 year' WHEN 'yyyy' THEN interval '1 year'
    WHEN 'month' THEN interval '1 month' WHEN 'mm' THEN interval '1 month' WHEN 'm' THEN interval '1 month'
    WHEN 'week' THEN interval '1 week' WHEN 'wk' THEN interval '1 week' WHEN 'ww' THEN interval '1 week'
    WHEN 'hour' THEN interval '1 hour' WHEN 'hh' THEN interval '1 hour' WHEN 'minute' THEN interval '1 minute' WHEN 'mi' THEN interval '1 minute'
    WHEN 'n' THEN interval '1 minute' WHEN 'second' THEN interval '1 second' WHEN 'ss' THEN interval '1 second' WHEN 's' THEN interval '1 second'
    WHEN 'millisecond' THEN interval '1 millisecond' WHEN 'ms' THEN interval '1 millisecond' ELSE interval '1 day' END $$;
CREATE FUNCTION datediff(part text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN extract(year FROM b) - extract(year FROM a)
    WHEN lower(part) IN ('month', 'mm', 'm') THEN (extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a)
    WHEN lower(part) IN ('hour', 'hh') THEN floor(extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)
    WHEN lower(part) IN ('minute', 'mi', 'n') THEN floor(extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)
    WHEN lower(part) IN ('second', 'ss', 's') THEN floor(extract(epoch FROM date_trunc('second', b) - date_trunc('second', a)))
    ELSE b::date - a::date END::int $$;
CREATE FUNCTION datepart(part text, d timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN extract(year FROM d) WHEN lower(part) IN ('month', 'mm', 'm') THEN extract(month FROM d)
    WHEN lower(part) IN ('hour', 'hh') THEN extract(hour FROM d) WHEN lower(part) IN ('minute', 'mi', 'n') THEN extract(minute FROM d)
    WHEN lower(part) IN ('second', 'ss', 's') THEN floor(extract(second FROM d)) WHEN lower(part) IN ('weekday', 'dw') THEN extract(isodow FROM d)
    ELSE extract(day FROM d) END::int $$;

-- string concatenation with +, and bit columns compared with 0/1 as in T-SQL
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
CREATE FUNCTION bool_eq_int(boolean, int) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT $1 = ($2 <> 0) $$;
CREATE FUNCTION bool_ne_int(boolean, int) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT $1 <> ($2 <> 0) $$;
CREATE FUNCTION int_eq_bool(int, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT ($1 <> 0) = $2 $$;
CREATE FUNCTION int_ne_bool(int, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT ($1 <> 0) <> $2 $$;
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = int, FUNCTION = bool_eq_int, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = int, FUNCTION = bool_ne_int, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR = (LEFTARG = int, RIGHTARG = boolean, FUNCTION = int_eq_bool, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = int, RIGHTARG = boolean, FUNCTION = int_ne_bool, COMMUTATOR = <>, NEGATOR = =);
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- sys.objects and OBJECT_ID(): tables 'U', views 'V', functions 'P'
CREATE SCHEMA sys;
CREATE VIEW sys.objects AS
  SELECT c.oid::int AS object_id, c.relname::varchar AS name, (CASE WHEN c.relkind IN ('v', 'm') THEN 'V' ELSE 'U' END)::varchar(2) AS type,
         timestamp '2000-01-01' AS create_date, timestamp '2000-01-01' AS modify_date
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = 'public' AND c.relkind IN ('r', 'v', 'm', 'p')
  UNION ALL
  SELECT p.oid::int, p.proname::varchar, 'P'::varchar(2), timestamp '2000-01-01', timestamp '2000-01-01'
  FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'public';
CREATE FUNCTION object_id(name text, type text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT o.object_id FROM sys.objects o
  WHERE lower(o.name) = lower(regexp_replace(regexp_replace(object_id.name, '^.*\.', ''), '[][""]', '', 'g'))
    AND (object_id.type IS NULL OR o.type = upper(object_id.type)) LIMIT 1 $$;

-- spellings of the names in these .sql files (filled by setup-db.sh), and helpers for functions that write names themselves
CREATE TABLE sql_spelling (name varchar(128) PRIMARY KEY, spelling varchar(128) NOT NULL);
CREATE FUNCTION spelled(name text, words text DEFAULT NULL) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT coalesce((SELECT w FROM regexp_split_to_table(coalesce(words, ''), '[^A-Za-z0-9_]+') w WHERE lower(w) = lower(spelled.name) LIMIT 1),
                  (SELECT s.spelling FROM sql_spelling s WHERE s.name = lower(spelled.name)), spelled.name) $$;
-- xml_r(row_to_json(t) [, words]): a row as FOR XML PATH('R') writes it: <R><Column>value</Column>...</R>, NULLs left out, bit as 1/0,
-- column names spelled as in words or in these files (RETURN_VALUE and ROW_COUNT left out)
CREATE FUNCTION xml_r(j json, words text DEFAULT NULL) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT '<R>' || coalesce(string_agg(format('<%1$s>%2$s</%1$s>', spelled(key, words),
      CASE json_typeof(value) WHEN 'boolean' THEN CASE WHEN value::text = 'true' THEN '1' ELSE '0' END
        ELSE replace(replace(replace(value #>> '{}', '&', '&amp;'), '<', '&lt;'), '>', '&gt;') END), '' ORDER BY ord), '') || '</R>'
  FROM json_each(j) WITH ORDINALITY AS e(key, value, ord) WHERE json_typeof(value) <> 'null' AND lower(key) NOT IN ('return_value', 'row_count') $$;
