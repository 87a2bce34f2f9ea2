-- SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): the ERP objects behind the
-- logins, the session check, the generic List/Object API (RenraviaAPI), the processes (API_EXEC) and the Swagger help.
-- Plainest working form with a few rows of example data; conventions at the top of 00_base.sql.

-- logins: the API's service user and two ERP users
INSERT INTO sql_logins VALUES ('sa', 'calnerel'), ('ana', 'Ana.1234'), ('luis', 'Luis.1234');

CREATE TABLE Delegaciones (IdDelegacion int PRIMARY KEY, IdEmpresa smallint NOT NULL, Descrip varchar(100));
CREATE TABLE Departamentos (IdDepartamento smallint PRIMARY KEY, Descrip varchar(100), IdDelegacion int REFERENCES Delegaciones, IdEmpresa smallint);
CREATE TABLE Empleados_Datos (IdEmpleado int PRIMARY KEY, Login varchar(128) UNIQUE, Nombre varchar(100), Apellidos varchar(150),
  IdDepartamento smallint REFERENCES Departamentos, IdGrupoSegDoc int, Email varchar(200));
CREATE TABLE Ahora_Aplicaciones (IdAplic varchar(50) PRIMARY KEY, NombreAPI varchar(100), Descrip varchar(200), Activo boolean NOT NULL DEFAULT true);
CREATE TABLE Empleados_Datos_Licencias (IdEmpleado int, IdAplic varchar(50) REFERENCES Ahora_Aplicaciones, PRIMARY KEY (IdEmpleado, IdAplic));
CREATE TABLE Ahora_Sesion (IdDoc serial PRIMARY KEY, SpId int, IdEmpresa smallint, IdDelegacion int, IdEmpleado int, IdDepartamento smallint,
  IdGrupoSeguridad int, IdAplic varchar(50), Exclusivo boolean NOT NULL DEFAULT false, Equipo varchar(100), Usuario varchar(128),
  FechaInicio timestamp NOT NULL DEFAULT getdate());
CREATE TABLE Lornevan_Configuracion (Parametro varchar(100), Valor varchar(500), IdDelegacion int NOT NULL DEFAULT -1, Descrip varchar(200),
  PRIMARY KEY (Parametro, IdDelegacion));

INSERT INTO Delegaciones VALUES (1, 1, 'Central Madrid'), (2, 1, 'Delegación Bilbao');
INSERT INTO Departamentos VALUES (10, 'Administración', 1, 1), (20, 'Ventas', 2, 1);
INSERT INTO Empleados_Datos VALUES (1, 'ana', 'Ana', 'García López', 10, 1, 'ana@example.com'), (2, 'luis', 'Luis', 'Martín Ruiz', 20, 2, 'luis@example.com'),
  (3, 'marta', 'Marta', 'Sanz Gil', 20, 2, NULL);
INSERT INTO Ahora_Aplicaciones VALUES ('AhoraInicio', 'CalneRel', 'API general', true), ('IMACASH', 'Imacash', 'Cajones de efectivo', true),
  ('ABHSign', 'ABHSign', 'Firma electrónica', true), ('ABHTicket', 'ABHTicket', 'Gastos', true), ('TICKET BAI', 'TicketBAI', 'TicketBAI', true);
INSERT INTO Empleados_Datos_Licencias VALUES (1, 'AhoraInicio'), (1, 'IMACASH'), (2, 'AhoraInicio'), (1, 'ABHTicket');
INSERT INTO Lornevan_Configuracion (Parametro, Valor, Descrip) VALUES
  ('PATHIMAGENES', '/tmp/calnerel/imagenes', 'Carpeta de imágenes'), ('PATHFICHEROS', '/tmp/calnerel/ficheros', 'Carpeta de ficheros'),
  ('PATHACTUALIZACION', '/tmp/calnerel/actualizaciones', 'Carpeta de actualizaciones'), ('PATHLISTADOS', '/tmp/calnerel/listados', 'Carpeta de listados'),
  ('PATHIMPORTACION', '/tmp/calnerel/importacion', 'Carpeta de importación'), ('PRODUCTO_NOMBRE', 'CalneRel', 'Producto'),
  ('PRODUCTO_VERSION', '5.1.0.0', 'Versión instalada'), ('HABILITAR_EFACTURA', '0', 'Factura electrónica'), ('TPV_USAR_IMACASH', '1', 'TPV con Imacash');

-- funTblValorParametro(p): the value of a setting (the delegation's own, else the general one)
CREATE FUNCTION funTblValorParametro(Parametro varchar) RETURNS TABLE (Valor varchar) LANGUAGE sql STABLE AS $$
  SELECT C.Valor FROM Lornevan_Configuracion C WHERE C.Parametro = funTblValorParametro.Parametro ORDER BY C.IdDelegacion DESC LIMIT 1 $$;

CREATE FUNCTION funEsAdmin(Login varchar) RETURNS boolean LANGUAGE sql STABLE AS $$
  SELECT EXISTS (SELECT 1 FROM Empleados_Datos E WHERE E.Login = funEsAdmin.Login AND E.IdGrupoSegDoc = 1) $$;

-- AhoraAPI_Login: opens a session of the employee whose Login is Usuario
CREATE TYPE tAhoraAPI_Login AS (IdEmpresa smallint, IdDelegacion int, IdEmpleado int, IdDepartamento smallint, IdGrupoSeguridad int, IdAplic varchar,
  Equipo varchar, IdDoc int, Nombre varchar, Apellidos varchar);
CREATE FUNCTION AhoraAPI_Login(Usuario varchar, IdAplic varchar, Equipo varchar DEFAULT NULL) RETURNS SETOF tAhoraAPI_Login LANGUAGE plpgsql AS $$
DECLARE e record; s int;
BEGIN
  SELECT ED.IdEmpleado, ED.Nombre, ED.Apellidos, ED.IdDepartamento, ED.IdGrupoSegDoc, D.IdDelegacion, D.IdEmpresa INTO e
    FROM Empleados_Datos ED JOIN Departamentos D ON D.IdDepartamento = ED.IdDepartamento WHERE lower(ED.Login) = lower(AhoraAPI_Login.Usuario);
  IF NOT FOUND THEN RAISE EXCEPTION 'El usuario % no es un empleado de la empresa.', AhoraAPI_Login.Usuario USING HINT = '16,2'; END IF;
  DELETE FROM Ahora_Sesion S WHERE S.IdEmpleado = e.IdEmpleado AND S.IdAplic = AhoraAPI_Login.IdAplic AND S.Equipo IS NOT DISTINCT FROM AhoraAPI_Login.Equipo;
  INSERT INTO Ahora_Sesion (SpId, IdEmpresa, IdDelegacion, IdEmpleado, IdDepartamento, IdGrupoSeguridad, IdAplic, Equipo, Usuario)
    VALUES (nullif(current_setting('calnerel.spid', true), '')::int, e.IdEmpresa, e.IdDelegacion, e.IdEmpleado, e.IdDepartamento, e.IdGrupoSegDoc,
            AhoraAPI_Login.IdAplic, AhoraAPI_Login.Equipo, AhoraAPI_Login.Usuario)
    RETURNING Ahora_Sesion.IdDoc INTO s;
  RETURN QUERY SELECT e.IdEmpresa, e.IdDelegacion, e.IdEmpleado, e.IdDepartamento, e.IdGrupoSegDoc, AhoraAPI_Login.IdAplic, AhoraAPI_Login.Equipo,
    s, e.Nombre, e.Apellidos;
END $$;

-- AhoraAPI_Logout: closes the employee's sessions of the application on that computer; ROW_COUNT reaches ExecuteNonQuery
CREATE FUNCTION AhoraAPI_Logout(IdEmpleado int, IdAplic varchar, Equipo varchar, OUT ROW_COUNT int) LANGUAGE sql AS $$
  WITH d AS (DELETE FROM Ahora_Sesion S WHERE S.IdEmpleado = AhoraAPI_Logout.IdEmpleado AND S.IdAplic = AhoraAPI_Logout.IdAplic
             AND S.Equipo = AhoraAPI_Logout.Equipo RETURNING 1)
  SELECT count(*)::int FROM d $$;

-- Processes callable through PUT api/Process/{Name} and the TPV path, with their Swagger help
CREATE TABLE API_EXEC (ProcName varchar(128) PRIMARY KEY, Activo boolean NOT NULL DEFAULT true, Description varchar(500), Summary varchar(200), Tags varchar(200));
CREATE TABLE API_EXEC_Parametros (ProcName varchar(128) REFERENCES API_EXEC, Orden int, ParamName varchar(128), Type varchar(50), Description varchar(500),
  Example varchar(200), PRIMARY KEY (ProcName, ParamName));

CREATE TABLE Pedidos (IdPedido serial PRIMARY KEY, IdCliente int, Referencia varchar(50), Importe numeric(18, 2), Urgente boolean NOT NULL DEFAULT false,
  Fecha timestamp NOT NULL DEFAULT getdate(), Usuario varchar(128));

-- pAPI_Pedido_Crear: records an order; IdPedido is its OUTPUT parameter (ExecDirect reads back a single output)
CREATE FUNCTION pAPI_Pedido_Crear(IdCliente int, Referencia varchar, Importe numeric, Urgente boolean DEFAULT false,
  IdPedido INOUT int DEFAULT NULL, OUT RETURN_VALUE int) LANGUAGE plpgsql AS $$
BEGIN
  IF coalesce(Importe, 0) <= 0 THEN RAISE EXCEPTION 'El importe del pedido debe ser mayor que cero.' USING HINT = '16,2'; END IF;
  IF NOT EXISTS (SELECT 1 FROM Clientes C WHERE C.IdCliente = pAPI_Pedido_Crear.IdCliente) THEN
    RAISE EXCEPTION 'El cliente % no existe.', pAPI_Pedido_Crear.IdCliente USING HINT = '16,2';
  END IF;
  INSERT INTO Pedidos (IdCliente, Referencia, Importe, Urgente, Usuario) VALUES (pAPI_Pedido_Crear.IdCliente, Referencia, Importe, coalesce(Urgente, false), suser_sname())
    RETURNING Pedidos.IdPedido INTO IdPedido;
  RETURN_VALUE := 0;
END $$;

-- pAPI_Pedido_Consultar: reads an order back through two OUTPUT parameters
CREATE FUNCTION pAPI_Pedido_Consultar(IdPedido int, Referencia INOUT varchar DEFAULT NULL, Importe INOUT numeric DEFAULT NULL) LANGUAGE sql AS $$
  SELECT P.Referencia, P.Importe FROM Pedidos P WHERE P.IdPedido = pAPI_Pedido_Consultar.IdPedido $$;

-- pAPI_GestionDocumental_Documentos: hands on to ApiObjects.GestionDocumental.Documentos (ApiProcess.ExecInvoke)
CREATE FUNCTION pAPI_GestionDocumental_Documentos(oXML INOUT xml DEFAULT NULL) LANGUAGE sql AS $$
  SELECT '<APIExec><Class>GestionDocumental</Class><Proc>Documentos</Proc></APIExec>'::xml $$;

INSERT INTO API_EXEC VALUES
  ('pAPI_Pedido_Crear', true, 'Crea un pedido del cliente y devuelve su número.', 'Crear pedido', 'Pedidos'),
  ('pAPI_GestionDocumental_Documentos', true, 'Escribe en su carpeta los documentos pendientes de la gestión documental.', 'Exportar documentos', 'Documentos'),
  ('pAPI_Pedido_Consultar', true, 'Devuelve la referencia y el importe de un pedido.', 'Consultar pedido', 'Pedidos'),
  ('pAPI_Pedido_Anular', false, 'Anula un pedido (desactivado).', 'Anular pedido', 'Pedidos');
INSERT INTO API_EXEC_Parametros VALUES
  ('pAPI_Pedido_Crear', 1, 'IdCliente', 'integer', 'Cliente del pedido', '1'), ('pAPI_Pedido_Crear', 2, 'Referencia', 'string', 'Referencia del cliente', 'REF-001'),
  ('pAPI_Pedido_Crear', 3, 'Importe', 'number', 'Importe total', '125.50'), ('pAPI_Pedido_Crear', 4, 'Urgente', 'boolean', 'Pedido urgente', 'false'),
  ('pAPI_Pedido_Crear', 5, 'IdPedido', 'string', 'OUTPUT: número del pedido creado', 'OUTPUT'),
  ('pAPI_GestionDocumental_Documentos', 1, 'oXML', 'string', 'OUTPUT: instrucción para el API', 'OUTPUT');

-- Objects of api/Object/{ObjectName}: one procedure per HTTP action, taking the parameters and the message group MensajeXML
CREATE TABLE Clientes (IdCliente serial PRIMARY KEY, Nombre varchar(100) NOT NULL, CIF varchar(20), Email varchar(200), Activo boolean NOT NULL DEFAULT true,
  FechaAlta timestamp NOT NULL DEFAULT getdate(), Datos xml);
INSERT INTO Clientes (Nombre, CIF, Email) VALUES ('Talleres Ibarra S.L.', 'B95000001', 'compras@ibarra.example'),
  ('Ferretería Gómez', 'B28000002', 'info@gomez.example'), ('Construcciones Lur', 'A48000003', NULL);

CREATE FUNCTION pAPI_Clientes_Crear(Nombre varchar, CIF varchar DEFAULT NULL, Email varchar DEFAULT NULL, MensajeXML xml DEFAULT NULL,
  IdCliente INOUT int DEFAULT NULL, OUT RETURN_VALUE int) LANGUAGE plpgsql AS $$
BEGIN
  IF coalesce(Nombre, '') = '' THEN RAISE EXCEPTION 'El nombre del cliente es obligatorio.' USING HINT = '16,2'; END IF;
  INSERT INTO Clientes (Nombre, CIF, Email, Datos) VALUES (Nombre, CIF, Email, MensajeXML) RETURNING Clientes.IdCliente INTO IdCliente;
  RETURN_VALUE := 0;
END $$;
CREATE FUNCTION pAPI_Clientes_Modificar(IdCliente int, Nombre varchar DEFAULT NULL, CIF varchar DEFAULT NULL, Email varchar DEFAULT NULL,
  MensajeXML xml DEFAULT NULL, Resultado INOUT varchar DEFAULT NULL) LANGUAGE plpgsql AS $$
BEGIN
  UPDATE Clientes C SET Nombre = coalesce(pAPI_Clientes_Modificar.Nombre, C.Nombre), CIF = coalesce(pAPI_Clientes_Modificar.CIF, C.CIF),
    Email = coalesce(pAPI_Clientes_Modificar.Email, C.Email), Datos = coalesce(MensajeXML, C.Datos) WHERE C.IdCliente = pAPI_Clientes_Modificar.IdCliente;
  IF NOT FOUND THEN RAISE EXCEPTION 'El cliente % no existe.', pAPI_Clientes_Modificar.IdCliente USING HINT = '16,2'; END IF;
  Resultado := format('Cliente %s modificado.', pAPI_Clientes_Modificar.IdCliente);
END $$;
CREATE FUNCTION pAPI_Clientes_Borrar(IdCliente int, MensajeXML xml DEFAULT NULL, Resultado INOUT varchar DEFAULT NULL) LANGUAGE plpgsql AS $$
BEGIN
  UPDATE Clientes C SET Activo = false WHERE C.IdCliente = pAPI_Clientes_Borrar.IdCliente AND C.Activo;
  IF NOT FOUND THEN RAISE EXCEPTION 'El cliente % no existe o ya está dado de baja.', pAPI_Clientes_Borrar.IdCliente USING HINT = '16,2'; END IF;
  Resultado := format('Cliente %s dado de baja.', pAPI_Clientes_Borrar.IdCliente);
END $$;

CREATE TABLE API_Objetos (Objeto varchar(128), Accion varchar(10), Procedimiento varchar(128) NOT NULL, IdTipo int NOT NULL DEFAULT 1,
  Summary varchar(200), Description varchar(500), Tags varchar(200), PRIMARY KEY (Objeto, Accion));
INSERT INTO API_Objetos VALUES ('Clientes', 'POST', 'pAPI_Clientes_Crear', 1, 'Alta de cliente', 'Crea un cliente y devuelve IdCliente.', 'Clientes'),
  ('Clientes', 'PUT', 'pAPI_Clientes_Modificar', 2, 'Modificar cliente', 'Modifica los datos de un cliente.', 'Clientes'),
  ('Clientes', 'DELETE', 'pAPI_Clientes_Borrar', 3, 'Baja de cliente', 'Da de baja un cliente.', 'Clientes');

-- Views and tables published through api/List/{ObjectName}
CREATE VIEW vAPI_Empleados AS
  SELECT ED.IdEmpleado, ED.Login, ED.Nombre, ED.Apellidos, ED.Email, ED.IdDepartamento, D.Descrip AS Departamento, D.IdDelegacion
  FROM Empleados_Datos ED JOIN Departamentos D ON D.IdDepartamento = ED.IdDepartamento;
CREATE VIEW vAPI_Clientes AS SELECT IdCliente, Nombre, CIF, Email, Activo, FechaAlta FROM Clientes;
CREATE TABLE API_Listas (ObjectName varchar(128) PRIMARY KEY, Summary varchar(200), Description varchar(500), Tags varchar(200),
  SelectExample varchar(200), WhereExample varchar(200), FilterRequired boolean NOT NULL DEFAULT false);
INSERT INTO API_Listas VALUES ('vAPI_Empleados', 'Empleados', 'Empleados con su departamento.', 'Empleados', 'IdEmpleado, Nombre, Apellidos', 'IdDepartamento = 20', false),
  ('vAPI_Clientes', 'Clientes', 'Clientes activos e inactivos.', 'Clientes', 'IdCliente, Nombre, CIF', 'Activo = 1', true),
  ('Delegaciones', 'Delegaciones', 'Delegaciones de la empresa.', 'Empresa', '', '', false);
CREATE TABLE API_Objetos_Parametros (ObjectName varchar(128), ParamName varchar(128), Type varchar(50), Description varchar(500), Example varchar(200));
CREATE TABLE API_Rutas_Ocultas (Ruta varchar(200) PRIMARY KEY);

-- RenraviaAPI_Help: the result sets ApiSwagger reads (processes, their parameters, lists, objects, object parameters, hidden routes)
CREATE FUNCTION RenraviaAPI_Help() RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE c0 refcursor; c1 refcursor; c2 refcursor; c3 refcursor; c4 refcursor; c5 refcursor;
BEGIN
  OPEN c0 FOR SELECT ProcName, Description, Summary, Tags FROM API_EXEC WHERE Activo ORDER BY ProcName; RETURN NEXT c0;
  OPEN c1 FOR SELECT P.ProcName, P.ParamName, P.Type, P.Description, P.Example FROM API_EXEC_Parametros P JOIN API_EXEC E ON E.ProcName = P.ProcName
    WHERE E.Activo ORDER BY P.ProcName, P.Orden; RETURN NEXT c1;
  OPEN c2 FOR SELECT ObjectName, Summary, Description, Tags, SelectExample, WhereExample, FilterRequired FROM API_Listas ORDER BY ObjectName; RETURN NEXT c2;
  OPEN c3 FOR SELECT Objeto AS ObjectName, Accion AS Action, IdTipo, Summary, Description, Tags FROM API_Objetos ORDER BY Objeto, Accion; RETURN NEXT c3;
  OPEN c4 FOR SELECT ObjectName, ParamName, Type, Description, Example FROM API_Objetos_Parametros ORDER BY ObjectName; RETURN NEXT c4;
  OPEN c5 FOR SELECT Ruta FROM API_Rutas_Ocultas ORDER BY Ruta; RETURN NEXT c5;
END $$;

-- RenraviaAPI: runs the <API><RenraviaAPI Order=..><Type>V|O|P</Type>...</RenraviaAPI></API> document that ApiProcess builds.
--   V: SELECT Select (or *) FROM From [WHERE Where] of a published view or table (API_Listas)
--   O: the procedure of API_Objetos for the object and the HTTP action, with the parameters (and MensajeXML)
--   P: the named procedure with the parameters
-- Answer: <API><API-Response><Name/><Order/><Status>200</Status><Data><R>..one element per column..</R>..</Data></API-Response>..</API>,
-- or per call <Estado>ERROR</Estado><Mensaje>the database's message</Mensaje>. Parameters a procedure does not have are ignored.
CREATE FUNCTION RenraviaAPI_Call(proc varchar, params xml) RETURNS text LANGUAGE plpgsql AS $$
DECLARE p record; fn text; args text; res text;
BEGIN
  SELECT pr.proname INTO fn FROM pg_proc pr JOIN pg_namespace n ON n.oid = pr.pronamespace WHERE n.nspname = 'public' AND lower(pr.proname) = lower(proc);
  IF fn IS NULL THEN RAISE EXCEPTION 'No se encontró el procedimiento almacenado ''%''.', proc; END IF;
  SELECT string_agg(format('%I => %L', lower(x.name), CASE WHEN upper(x.type) = 'OUTPUT' THEN NULL ELSE nullif(x.value, '') END), ', ') INTO args
    FROM XMLTABLE('/Parameters/Parameter' PASSING params COLUMNS name text PATH '@Name', type text PATH '@Type', value text PATH '.') x
    WHERE lower(x.name) IN (SELECT lower(a) FROM pg_proc pr, unnest(pr.proargnames) a WHERE pr.proname = fn);
  EXECUTE format('SELECT string_agg(xml_r(row_to_json(t), $1), '''') FROM (SELECT * FROM %I(%s)) t', fn, coalesce(args, '')) INTO res USING params::text;
  RETURN res;
END $$;

CREATE FUNCTION RenraviaAPI(iXML xml, oXML INOUT xml DEFAULT NULL) LANGUAGE plpgsql AS $$
DECLARE c record; proc varchar; data text; res xml;
BEGIN
  FOR c IN SELECT * FROM XMLTABLE('/API/RenraviaAPI' PASSING iXML COLUMNS ord int PATH '@Order', typ text PATH 'Type', nam text PATH 'Name',
      act text PATH 'Action', params xml PATH 'Parameters', sel text PATH 'Statement/Select', frm text PATH 'Statement/From', whr text PATH 'Statement/Where')
  LOOP
    BEGIN
      IF upper(c.typ) = 'V' THEN
        IF to_regclass(c.frm) IS NULL THEN RAISE EXCEPTION 'El nombre de objeto ''%'' no es válido.', c.frm; END IF;
        IF NOT EXISTS (SELECT 1 FROM API_Listas L WHERE lower(L.ObjectName) = lower(c.frm)) THEN
          RAISE EXCEPTION 'Ejecución no permitida. El objeto % no está publicado en el API.', c.frm;
        END IF;
        EXECUTE format('SELECT string_agg(xml_r(row_to_json(t), $1), '''') FROM (SELECT %s FROM %s %s) t', coalesce(nullif(trim(c.sel), ''), '*'), c.frm,
          CASE WHEN trim(coalesce(c.whr, '')) <> '' THEN 'WHERE ' || c.whr ELSE '' END) INTO data USING c.sel;
      ELSIF upper(c.typ) = 'O' THEN
        SELECT O.Procedimiento INTO proc FROM API_Objetos O WHERE lower(O.Objeto) = lower(c.nam) AND upper(O.Accion) = upper(c.act);
        IF proc IS NULL THEN RAISE EXCEPTION 'Ejecución no permitida. El objeto % no tiene la acción %.', c.nam, c.act; END IF;
        data := RenraviaAPI_Call(proc, c.params);
      ELSIF upper(c.typ) = 'P' THEN
        data := RenraviaAPI_Call(c.nam, c.params);
      ELSE
        RAISE EXCEPTION 'Tipo de llamada ''%'' no válido (V, O o P).', c.typ;
      END IF;
      res := xmlconcat(res, xmlelement(name "API-Response", xmlelement(name "Name", c.nam), xmlelement(name "Order", coalesce(c.ord, 1)),
        xmlelement(name "Status", 200), xmlelement(name "Data", data::xml)));
    EXCEPTION WHEN OTHERS THEN
      res := xmlconcat(res, xmlelement(name "API-Response", xmlelement(name "Name", c.nam), xmlelement(name "Order", coalesce(c.ord, 1)),
        xmlelement(name "Status", 400), xmlelement(name "Estado", 'ERROR'), xmlelement(name "Mensaje", SQLERRM)));
    END;
  END LOOP;
  oXML := xmlelement(name "API", res);
END $$;
