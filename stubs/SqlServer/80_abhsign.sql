-- ABH Sign objects of the ERP database (CalneRel/ApiObjects/ABH.cs, CalneRel/Services/ABHService.cs), plainest form.

-- ABH web API settings, one row per application (ABHSign here; ABHTicket adds its own row in 90_abhticket.sql).
-- The endpoints point at the ABH stand-in (stubs/ABH) on this machine; tests set the port they started it on.
CREATE TABLE ABH_Integraciones (
    IdAplicacion varchar(50) PRIMARY KEY,
    ClientId varchar(255),
    ClientSecret varchar(255),
    Scope varchar(255),
    TenantId varchar(255),
    EndPointEntorno varchar(255),
    EndPointLogin varchar(255),
    UsuarioAPI varchar(50),
    PasswordAPI varchar(255)
);
INSERT INTO ABH_Integraciones (IdAplicacion, ClientId, ClientSecret, Scope, TenantId, EndPointEntorno, EndPointLogin)
VALUES ('ABHSign', 'calnerel', 'calnerel-secret', 'sign', 'calnerel', 'http://127.0.0.1:5080', 'http://127.0.0.1:5080');

-- Where the signed documents are kept.
INSERT INTO Lornevan_Configuracion (Parametro, Valor, IdDelegacion)
SELECT 'PATHFICHEROS', '/tmp/calnerel/ficheros', -1
WHERE NOT EXISTS (SELECT 1 FROM Lornevan_Configuracion WHERE Parametro = 'PATHFICHEROS' AND IdDelegacion = -1);

-- Kinds of document that can be sent to sign: their document-management classification and the optional procedure run once answered.
CREATE TABLE ABHsign_ObjetosDocumento (
    IdSignObjetoDocumento varchar(50) PRIMARY KEY,
    Descrip varchar(255),
    IdClasificacion int NOT NULL,
    Procname varchar(255)
);
INSERT INTO ABHsign_ObjetosDocumento VALUES ('CONTRATO', 'Contrato', 1, NULL), ('PRESUPUESTO', 'Presupuesto', 2, NULL);

-- Documents sent to sign. IdSignEstado: 0 Preparado, 1 Firmado, 2 Rechazado, 3 Erroneo.
CREATE TABLE ABHsign (
    IdSign varchar(50) PRIMARY KEY,
    IdSignEstado int NOT NULL,
    IdSignObjetoDocumento varchar(50) NOT NULL REFERENCES ABHsign_ObjetosDocumento,
    Objeto varchar(100) NOT NULL,
    IdDocObjeto int NOT NULL,
    FechaFirma timestamp,
    IdGestDoc int,
    Mensaje text
);

-- Document management entries of the signed documents and their evidence.
CREATE TABLE ABHsign_Documentos (
    IdGestDoc serial PRIMARY KEY,
    Objeto varchar(100),
    IdDocObjeto int,
    IdClasificacion int,
    PathFichero varchar(500),
    Documento varchar(255),
    Fecha timestamp DEFAULT now()
);

CREATE FUNCTION pABHSign_Crear(IdSign varchar, IdSignEstado int, IdSignObjetoDocumento varchar, Objeto varchar, IdDocObjeto int, FechaFirma timestamp, OUT ROW_COUNT int)
AS $$
    WITH i AS (
        INSERT INTO ABHsign (IdSign, IdSignEstado, IdSignObjetoDocumento, Objeto, IdDocObjeto, FechaFirma)
        VALUES (IdSign, IdSignEstado, IdSignObjetoDocumento, Objeto, IdDocObjeto, FechaFirma) RETURNING 1)
    SELECT count(*)::int FROM i;
$$ LANGUAGE sql;

CREATE FUNCTION pABHSign_Actualizar(IdSign varchar, IdSignEstado int, IdGestDoc int DEFAULT NULL, OUT ROW_COUNT int)
AS $$
    WITH u AS (
        UPDATE ABHsign s SET IdSignEstado = pABHSign_Actualizar.IdSignEstado, IdGestDoc = COALESCE(pABHSign_Actualizar.IdGestDoc, s.IdGestDoc)
        WHERE s.IdSign = pABHSign_Actualizar.IdSign RETURNING 1)
    SELECT count(*)::int FROM u;
$$ LANGUAGE sql;

CREATE FUNCTION pABHSign_Pendientes()
RETURNS TABLE(IdSign varchar, Procname varchar, Objeto varchar, IdDocObjeto int, IdClasificacion int) AS $$
    SELECT s.IdSign, o.Procname, s.Objeto, s.IdDocObjeto, o.IdClasificacion
    FROM ABHsign s JOIN ABHsign_ObjetosDocumento o ON o.IdSignObjetoDocumento = s.IdSignObjetoDocumento
    WHERE s.IdSignEstado = 0
    ORDER BY s.FechaFirma;
$$ LANGUAGE sql;

-- Registers the document and says where to write it: PATHFICHEROS/<Objeto>/<IdDocObjeto>/<IdGestDoc>_<NombreDocumento>.<Extension>
CREATE FUNCTION pABHSign_GenerarDocumento(Objeto varchar, IdDocObjeto int, Extension varchar, IdClasificacion int, NombreDocumento varchar)
RETURNS TABLE(PathFichero varchar, Documento varchar, IdGestDoc int) AS $$
    WITH n AS (SELECT nextval(pg_get_serial_sequence('abhsign_documentos', 'idgestdoc'))::int AS Id)
    INSERT INTO ABHsign_Documentos (IdGestDoc, Objeto, IdDocObjeto, IdClasificacion, PathFichero, Documento)
    SELECT n.Id, pABHSign_GenerarDocumento.Objeto, pABHSign_GenerarDocumento.IdDocObjeto, pABHSign_GenerarDocumento.IdClasificacion,
           c.Valor || '/' || pABHSign_GenerarDocumento.Objeto || '/' || pABHSign_GenerarDocumento.IdDocObjeto,
           n.Id || '_' || NombreDocumento || CASE WHEN lower(NombreDocumento) LIKE '%.' || lower(Extension) THEN '' ELSE '.' || Extension END
    FROM n, Lornevan_Configuracion c WHERE c.Parametro = 'PATHFICHEROS' AND c.IdDelegacion = -1
    LIMIT 1
    RETURNING PathFichero, Documento, IdGestDoc;
$$ LANGUAGE sql;
