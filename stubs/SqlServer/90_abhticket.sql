-- ABH Ticket (issue 9): the integration's settings, the tables the pABHTicket procedures record into, the ERP projects, and the
-- procedures. The Clientes/Proyectos sync procedures compare the ERP's clients (Clientes, of 10_api.sql) and projects with
-- what was synchronised to each ABH Ticket company; every client and project goes to every company.

-- UsuarioAPI: the ERP user ana (licensed for ABHTicket); PasswordAPI: her password encrypted with ApiEncryption.AESEncrypt.
-- Tests point the end points at the ABH stand-in's port.
INSERT INTO ABH_Integraciones (IdAplicacion, ClientId, ClientSecret, Scope, TenantId, EndPointEntorno, EndPointLogin, UsuarioAPI, PasswordAPI)
VALUES ('ABHTicket', 'calnerel-ticket', 'ticket-secret', 'ticket', 'calnerel', 'http://127.0.0.1:5980', 'http://127.0.0.1:5980', 'ana', 'SUyj3bujBz0eqISqdjqodQ==');

CREATE TABLE ABHTicket_Empresas (
    IdTicketEmpresa int PRIMARY KEY, Nombre varchar(255), CIF varchar(50), DireccionFiscal varchar(255), CodigoPostal varchar(20), Ciudad varchar(100),
    TelefonoContacto varchar(50), EmailContacto varchar(255), Idioma varchar(10), UsuariosMaximos int,
    FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp);

CREATE TABLE ABHTicket_Usuarios (
    IdTicketUsuario int PRIMARY KEY, Nombre varchar(255), Email varchar(255), IdEstado int, IdTipoEmpresa int, CustomId varchar(50),
    FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp);

CREATE TABLE ABHTicket_TiposGasto (
    IdTicketTipoGasto int PRIMARY KEY, Nombre varchar(255), IdTicketEmpresa int, IdTicketTipoGastoPadre int, IdTipoNegocio int, Liquidable boolean,
    CustomId varchar(50), FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp);

CREATE TABLE ABHTicket_FormasPago (
    IdTicketFormaPago int PRIMARY KEY, Nombre varchar(255), IdTicketEmpresa int, FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp);

CREATE TABLE ABHTicket_CentrosCoste (
    IdTicketCentroCoste int PRIMARY KEY, Codigo varchar(50), Nombre varchar(255), IdTicketEmpresa int, Activo boolean, Global boolean,
    FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp);

CREATE TABLE Proyectos (IdProyecto varchar(15) PRIMARY KEY, Descrip varchar(255), Activo boolean NOT NULL DEFAULT true);

-- What was synchronised: one row per ERP client/project and company, with the ABH value id once it exists there.
CREATE TABLE ABHTicket_Clientes (
    IdCliente int, IdTicketEmpresa int, Cliente varchar(255), IdTicketCliente int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje text, PRIMARY KEY (IdCliente, IdTicketEmpresa));
CREATE TABLE ABHTicket_Proyectos (
    IdProyecto varchar(15), IdTicketEmpresa int, Proyecto varchar(255), IdTicketProyecto int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje text, PRIMARY KEY (IdProyecto, IdTicketEmpresa));

CREATE TABLE ABHTicket_Gastos (
    IdTicketGasto varchar(50) PRIMARY KEY, IdTicketEmpresa int, IdTicketUsuario int, IdTicketTipoGasto int, TicketFormaPago varchar(50),
    IdTicketCentroCoste int, TypeId int, StatusId int, RemoteURI varchar(500), Amount numeric(18,4), Rate varchar(50), Currency varchar(10),
    Date timestamp, CIF varchar(50), Name varchar(255), TicketNum varchar(100), Comments text, CustomFields text, Taxes text,
    DepartmentId int, ReportId varchar(50), Distance numeric(18,4), UnitPrice numeric(18,4), FechaCreacion timestamp, FechaActualizacion timestamp,
    Mensaje text, IdTicketProyecto int, IdTicketCliente int, Facturable boolean);

-- The ERP side of an expense: the expense itself, its document (the ticket's image) and, for invoices, the supplier invoice.
CREATE TABLE ABHTicket_ERPGastos (IdGasto serial PRIMARY KEY, IdTicketGasto varchar(50) UNIQUE, Fecha timestamp, Importe numeric(18,4), Moneda varchar(10), Descrip varchar(255), IdCliente int, IdProyecto varchar(15));
CREATE TABLE ABHTicket_Documentos (IdTicketGasto varchar(50) PRIMARY KEY, PathFichero varchar(500), Documento varchar(255));
CREATE TABLE ABHTicket_ERPFacturas (IdFactura serial PRIMARY KEY, IdTicketGasto varchar(50) UNIQUE, CIF varchar(50), Proveedor varchar(255), NumFactura varchar(100), Fecha timestamp, Importe numeric(18,4));

-- Example rows: against the ABH stand-in's example values they call for every operation (1 create, 2 disable, 3 activate,
-- 4 update, 5 delete): company 10 has synchronised clients 9001-9003 and 9005, of which 9003 was renamed, 9001 made inactive
-- and 9005 deleted since; company 11 has nothing yet, except project P002, inactive there.
INSERT INTO Clientes (IdCliente, Nombre, CIF, Activo) VALUES (9001, 'Frutas Olano', 'B20000901', false), (9002, 'Bodegas Lezama', 'B01000902', true),
    (9003, 'Talleres Uribe S.L.', 'B48000903', true);
INSERT INTO ABHTicket_Clientes VALUES
    (9003, 10, 'Talleres Uribe', 501, true, true, '2026-11-01', NULL),
    (9001, 10, 'Frutas Olano', 502, true, true, '2026-11-01', NULL),
    (9002, 10, 'Bodegas Lezama', 504, true, true, '2026-11-01', NULL),
    (9005, 10, 'Muebles Goñi', 503, true, true, '2026-11-01', NULL);
INSERT INTO Proyectos VALUES ('P001', 'Nave Zorrotza', true), ('P002', 'Reforma oficinas', true);
INSERT INTO ABHTicket_Proyectos VALUES
    ('P001', 10, 'Nave Zorrotza', 601, true, true, '2026-11-01', NULL),
    ('P002', 10, 'Reforma oficinas', 603, true, true, '2026-11-01', NULL),
    ('P002', 11, 'Reforma oficinas', 602, false, true, '2026-11-01', NULL);

CREATE FUNCTION pABHTicket_Empresa(IdTicketEmpresa int, Nombre varchar, CIF varchar, DireccionFiscal varchar, CodigoPostal varchar, Ciudad varchar,
    TelefonoContacto varchar, EmailContacto varchar, Idioma varchar, UsuariosMaximos int, FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp)
RETURNS void AS $$
    INSERT INTO ABHTicket_Empresas VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13)
    ON CONFLICT (IdTicketEmpresa) DO UPDATE SET Nombre = $2, CIF = $3, DireccionFiscal = $4, CodigoPostal = $5, Ciudad = $6, TelefonoContacto = $7,
        EmailContacto = $8, Idioma = $9, UsuariosMaximos = $10, FechaCreacion = $11, FechaActualizacion = $12, FechaBorrado = $13;
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_Usuario(IdTicketUsuario int, Nombre varchar, Email varchar, IdEstado int, IdTipoEmpresa int, CustomId varchar,
    FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp)
RETURNS void AS $$
    INSERT INTO ABHTicket_Usuarios VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)
    ON CONFLICT (IdTicketUsuario) DO UPDATE SET Nombre = $2, Email = $3, IdEstado = $4, IdTipoEmpresa = $5, CustomId = $6,
        FechaCreacion = $7, FechaActualizacion = $8, FechaBorrado = $9;
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_TipoGasto(IdTicketTipoGasto int, Nombre varchar, IdTicketEmpresa int, IdTicketTipoGastoPadre int, IdTipoNegocio int,
    Liquidable boolean, CustomId varchar, FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp)
RETURNS void AS $$
    INSERT INTO ABHTicket_TiposGasto VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)
    ON CONFLICT (IdTicketTipoGasto) DO UPDATE SET Nombre = $2, IdTicketEmpresa = $3, IdTicketTipoGastoPadre = $4, IdTipoNegocio = $5,
        Liquidable = $6, CustomId = $7, FechaCreacion = $8, FechaActualizacion = $9, FechaBorrado = $10;
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_FormaPago(IdTicketFormaPago int, Nombre varchar, IdTicketEmpresa int, FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp)
RETURNS void AS $$
    INSERT INTO ABHTicket_FormasPago VALUES ($1, $2, $3, $4, $5, $6)
    ON CONFLICT (IdTicketFormaPago) DO UPDATE SET Nombre = $2, IdTicketEmpresa = $3, FechaCreacion = $4, FechaActualizacion = $5, FechaBorrado = $6;
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_CentroCoste(IdTicketCentroCoste int, Codigo varchar, Nombre varchar, IdTicketEmpresa int, Activo boolean, Global boolean,
    FechaCreacion timestamp, FechaActualizacion timestamp, FechaBorrado timestamp)
RETURNS void AS $$
    INSERT INTO ABHTicket_CentrosCoste VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9)
    ON CONFLICT (IdTicketCentroCoste) DO UPDATE SET Codigo = $2, Nombre = $3, IdTicketEmpresa = $4, Activo = $5, Global = $6,
        FechaCreacion = $7, FechaActualizacion = $8, FechaBorrado = $9;
$$ LANGUAGE sql;

-- Operations a company's clients call for: 1 create (active, never synchronised), 2 disable, 3 activate, 4 update the label, 5 delete (gone from the ERP).
-- (A composite type rather than RETURNS TABLE: its IdTicketEmpresa column would clash with the parameter's name.)
CREATE TYPE ABHTicket_ClientesSyncFila AS (Operacion int, IdTicketEmpresa int, IdTicketCliente int, Label varchar, Value varchar, Global boolean, Activo boolean);
CREATE FUNCTION pABHTicket_ClientesSync(IdTicketEmpresa int) RETURNS SETOF ABHTicket_ClientesSyncFila AS $$
    SELECT CASE WHEN t.IdTicketCliente IS NULL THEN 1 WHEN NOT c.Activo AND t.Activo THEN 2 WHEN c.Activo AND NOT t.Activo THEN 3 ELSE 4 END,
           $1, t.IdTicketCliente, c.Nombre, c.IdCliente::varchar, COALESCE(t.Global, true), c.Activo
    FROM Clientes c LEFT JOIN ABHTicket_Clientes t ON t.IdCliente = c.IdCliente AND t.IdTicketEmpresa = $1
    WHERE (t.IdTicketCliente IS NULL AND c.Activo) OR (t.IdTicketCliente IS NOT NULL AND (c.Activo <> t.Activo OR c.Nombre <> t.Cliente))
    UNION ALL
    SELECT 5, t.IdTicketEmpresa, t.IdTicketCliente, t.Cliente, t.IdCliente::varchar, t.Global, t.Activo
    FROM ABHTicket_Clientes t
    WHERE t.IdTicketEmpresa = $1 AND t.IdTicketCliente IS NOT NULL AND NOT EXISTS (SELECT 1 FROM Clientes c WHERE c.IdCliente = t.IdCliente);
$$ LANGUAGE sql;

CREATE TYPE ABHTicket_ProyectosSyncFila AS (Operacion int, IdTicketEmpresa int, IdTicketProyecto int, Label varchar, Value varchar, Global boolean, Activo boolean);
CREATE FUNCTION pABHTicket_ProyectosSync(IdTicketEmpresa int) RETURNS SETOF ABHTicket_ProyectosSyncFila AS $$
    SELECT CASE WHEN t.IdTicketProyecto IS NULL THEN 1 WHEN NOT p.Activo AND t.Activo THEN 2 WHEN p.Activo AND NOT t.Activo THEN 3 ELSE 4 END,
           $1, t.IdTicketProyecto, p.Descrip, p.IdProyecto, COALESCE(t.Global, true), p.Activo
    FROM Proyectos p LEFT JOIN ABHTicket_Proyectos t ON t.IdProyecto = p.IdProyecto AND t.IdTicketEmpresa = $1
    WHERE (t.IdTicketProyecto IS NULL AND p.Activo) OR (t.IdTicketProyecto IS NOT NULL AND (p.Activo <> t.Activo OR p.Descrip <> t.Proyecto))
    UNION ALL
    SELECT 5, t.IdTicketEmpresa, t.IdTicketProyecto, t.Proyecto, t.IdProyecto, t.Global, t.Activo
    FROM ABHTicket_Proyectos t
    WHERE t.IdTicketEmpresa = $1 AND t.IdTicketProyecto IS NOT NULL AND NOT EXISTS (SELECT 1 FROM Proyectos p WHERE p.IdProyecto = t.IdProyecto);
$$ LANGUAGE sql;

-- Crear/Actualizar record the value as ABH answered it; when the call failed (Mensaje given) only the message is kept,
-- so the next synchronisation calls for the operation again.
CREATE FUNCTION pABHTicket_ClienteCrear(IdCliente int, IdTicketEmpresa int, Cliente varchar, IdTicketCliente int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje varchar)
RETURNS void AS $$
    INSERT INTO ABHTicket_Clientes VALUES ($1, $2, $3, $4, $5, $6, $7, NULLIF($8, ''))
    ON CONFLICT (IdCliente, IdTicketEmpresa) DO UPDATE SET Cliente = $3, IdTicketCliente = $4, Activo = $5, Global = $6, FechaSincronizacion = $7, Mensaje = NULLIF($8, '');
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_ClienteActualizar(IdCliente int, IdTicketEmpresa int, Cliente varchar, IdTicketCliente int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje varchar)
RETURNS void AS $$
    UPDATE ABHTicket_Clientes t SET Cliente = $3, Activo = $5, Global = $6, FechaSincronizacion = $7, Mensaje = NULL
    WHERE t.IdTicketEmpresa = $2 AND t.IdTicketCliente = $4 AND COALESCE($8, '') = '';
    UPDATE ABHTicket_Clientes t SET Mensaje = $8 WHERE t.IdTicketEmpresa = $2 AND t.IdTicketCliente = $4 AND COALESCE($8, '') <> '';
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_ClienteEliminar(IdTicketEmpresa int, IdTicketCliente int, Mensaje varchar)
RETURNS void AS $$
    DELETE FROM ABHTicket_Clientes t WHERE t.IdTicketEmpresa = $1 AND t.IdTicketCliente = $2 AND COALESCE($3, '') = '';
    UPDATE ABHTicket_Clientes t SET Mensaje = $3 WHERE t.IdTicketEmpresa = $1 AND t.IdTicketCliente = $2 AND COALESCE($3, '') <> '';
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_ProyectoCrear(IdProyecto varchar, IdTicketEmpresa int, Proyecto varchar, IdTicketProyecto int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje varchar)
RETURNS void AS $$
    INSERT INTO ABHTicket_Proyectos VALUES ($1, $2, $3, $4, $5, $6, $7, NULLIF($8, ''))
    ON CONFLICT (IdProyecto, IdTicketEmpresa) DO UPDATE SET Proyecto = $3, IdTicketProyecto = $4, Activo = $5, Global = $6, FechaSincronizacion = $7, Mensaje = NULLIF($8, '');
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_ProyectoActualizar(IdProyecto varchar, IdTicketEmpresa int, Proyecto varchar, IdTicketProyecto int, Activo boolean, Global boolean,
    FechaSincronizacion timestamp, Mensaje varchar)
RETURNS void AS $$
    UPDATE ABHTicket_Proyectos t SET Proyecto = $3, Activo = $5, Global = $6, FechaSincronizacion = $7, Mensaje = NULL
    WHERE t.IdTicketEmpresa = $2 AND t.IdTicketProyecto = $4 AND COALESCE($8, '') = '';
    UPDATE ABHTicket_Proyectos t SET Mensaje = $8 WHERE t.IdTicketEmpresa = $2 AND t.IdTicketProyecto = $4 AND COALESCE($8, '') <> '';
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_ProyectoEliminar(IdTicketEmpresa int, IdTicketProyecto int, Mensaje varchar)
RETURNS void AS $$
    DELETE FROM ABHTicket_Proyectos t WHERE t.IdTicketEmpresa = $1 AND t.IdTicketProyecto = $2 AND COALESCE($3, '') = '';
    UPDATE ABHTicket_Proyectos t SET Mensaje = $3 WHERE t.IdTicketEmpresa = $1 AND t.IdTicketProyecto = $2 AND COALESCE($3, '') <> '';
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_GastoCrear(IdTicketGasto varchar, IdTicketEmpresa int, IdTicketUsuario int, IdTicketTipoGasto int, TicketFormaPago varchar,
    IdTicketCentroCoste int, TypeId int, StatusId int, RemoteURI varchar, Amount numeric, Rate varchar, Currency varchar, Date timestamp, CIF varchar,
    Name varchar, TicketNum varchar, Comments varchar, CustomFields varchar, Taxes varchar, DepartmentId int, ReportId varchar, Distance numeric,
    UnitPrice numeric, FechaCreacion timestamp, FechaActualizacion timestamp, Mensaje varchar, IdTicketProyecto int, IdTicketCliente int, Facturable boolean)
RETURNS void AS $$
    INSERT INTO ABHTicket_Gastos VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19, $20, $21, $22, $23, $24, $25, $26, $27, $28, $29);
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_GastoActualizar(IdTicketGasto varchar, IdTicketEmpresa int, IdTicketUsuario int, IdTicketTipoGasto int, TicketFormaPago varchar,
    IdTicketCentroCoste int, TypeId int, StatusId int, RemoteURI varchar, Amount numeric, Rate varchar, Currency varchar, Date timestamp, CIF varchar,
    Name varchar, TicketNum varchar, Comments varchar, CustomFields varchar, Taxes varchar, DepartmentId int, ReportId varchar, Distance numeric,
    UnitPrice numeric, FechaCreacion timestamp, FechaActualizacion timestamp, Mensaje varchar, IdTicketProyecto int, IdTicketCliente int, Facturable boolean)
RETURNS void AS $$
    UPDATE ABHTicket_Gastos g SET IdTicketEmpresa = $2, IdTicketUsuario = $3, IdTicketTipoGasto = $4, TicketFormaPago = $5, IdTicketCentroCoste = $6,
        TypeId = $7, StatusId = $8, RemoteURI = $9, Amount = $10, Rate = $11, Currency = $12, Date = $13, CIF = $14, Name = $15, TicketNum = $16,
        Comments = $17, CustomFields = $18, Taxes = $19, DepartmentId = $20, ReportId = $21, Distance = $22, UnitPrice = $23, FechaCreacion = $24,
        FechaActualizacion = $25, Mensaje = $26, IdTicketProyecto = $27, IdTicketCliente = $28, Facturable = $29
    WHERE g.IdTicketGasto = $1;
$$ LANGUAGE sql;

CREATE FUNCTION pABHTicket_GastoError(IdTicketGasto varchar, Mensaje varchar)
RETURNS void AS $$
    INSERT INTO ABHTicket_Gastos (IdTicketGasto, Mensaje) VALUES ($1, $2)
    ON CONFLICT (IdTicketGasto) DO UPDATE SET Mensaje = $2;
$$ LANGUAGE sql;

-- The ERP expense, from the relation row; the client and project are the ERP ones synchronised with the ABH values the expense names.
CREATE FUNCTION pABHTicket_ERPGastoCrear(IdTicketGasto varchar)
RETURNS void AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM ABHTicket_Gastos g WHERE g.IdTicketGasto = $1 AND g.Amount IS NOT NULL) THEN
        RAISE EXCEPTION 'El gasto % no está registrado.', $1;
    END IF;
    INSERT INTO ABHTicket_ERPGastos (IdTicketGasto, Fecha, Importe, Moneda, Descrip, IdCliente, IdProyecto)
    SELECT g.IdTicketGasto, g.Date, g.Amount, g.Currency, g.Name,
           (SELECT c.IdCliente FROM ABHTicket_Clientes c WHERE c.IdTicketCliente = g.IdTicketCliente AND c.IdTicketEmpresa = g.IdTicketEmpresa),
           (SELECT p.IdProyecto FROM ABHTicket_Proyectos p WHERE p.IdTicketProyecto = g.IdTicketProyecto AND p.IdTicketEmpresa = g.IdTicketEmpresa)
    FROM ABHTicket_Gastos g WHERE g.IdTicketGasto = $1
    ON CONFLICT (IdTicketGasto) DO UPDATE SET Fecha = EXCLUDED.Fecha, Importe = EXCLUDED.Importe, Moneda = EXCLUDED.Moneda, Descrip = EXCLUDED.Descrip,
        IdCliente = EXCLUDED.IdCliente, IdProyecto = EXCLUDED.IdProyecto;
END $$ LANGUAGE plpgsql;

-- Where the ticket's image is written: the ERP files folder and a name of the expense's own.
CREATE FUNCTION pABHTicket_GenerarDocumento(IdTicketGasto varchar, INOUT PathFichero varchar, INOUT Documento varchar) AS $$
#variable_conflict use_column
BEGIN
    PathFichero := (SELECT l.Valor FROM Lornevan_Configuracion l WHERE l.Parametro = 'PATHFICHEROS' AND l.IdDelegacion = -1) || '/ABHTicket';
    Documento := 'Ticket_' || $1 || COALESCE(substring((SELECT g.RemoteURI FROM ABHTicket_Gastos g WHERE g.IdTicketGasto = $1) FROM '\.[A-Za-z0-9]+$'), '');
    INSERT INTO ABHTicket_Documentos VALUES ($1, PathFichero, Documento)
    ON CONFLICT (IdTicketGasto) DO UPDATE SET PathFichero = EXCLUDED.PathFichero, Documento = EXCLUDED.Documento;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION pABHTicket_ERPFacturaCrear(IdTicketGasto varchar)
RETURNS void AS $$
    INSERT INTO ABHTicket_ERPFacturas (IdTicketGasto, CIF, Proveedor, NumFactura, Fecha, Importe)
    SELECT g.IdTicketGasto, g.CIF, g.Name, g.TicketNum, g.Date, g.Amount FROM ABHTicket_Gastos g WHERE g.IdTicketGasto = $1
    ON CONFLICT (IdTicketGasto) DO UPDATE SET CIF = EXCLUDED.CIF, Proveedor = EXCLUDED.Proveedor, NumFactura = EXCLUDED.NumFactura,
        Fecha = EXCLUDED.Fecha, Importe = EXCLUDED.Importe;
$$ LANGUAGE sql;
