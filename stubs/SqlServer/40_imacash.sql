-- Imacash (ImacashController) and the documents GestionDocumental writes: the stand-in ERP objects they call.

CREATE TABLE TPV_Mostradores (IdMostrador int PRIMARY KEY, Descrip varchar(100), Activo boolean DEFAULT true);
INSERT INTO TPV_Mostradores VALUES (1, 'Mostrador principal', true), (2, 'Mostrador terraza', true), (3, 'Mostrador cerrado', false);

CREATE TABLE TPV_Imacash_Transacciones (
    IdOperacion int PRIMARY KEY, Fecha timestamp, Importe numeric(18,2), IdImacash varchar(50), IdEstado int DEFAULT 0, Resultado varchar(255));
INSERT INTO TPV_Imacash_Transacciones (IdOperacion, Fecha, Importe) VALUES
    (1, date_trunc('day', now()) + interval '9 hours', 25.50), (2, date_trunc('day', now()) + interval '11 hours', 12.00),
    (3, date_trunc('day', now()) - interval '1 day', 7.25);

CREATE FUNCTION pTPV_IMACASH_Usuarios(iXML xml DEFAULT NULL, oXML INOUT xml DEFAULT NULL) AS $$
    SELECT xmlelement(name "Usuarios", xmlagg(xmlelement(name "Usuario",
        xmlforest(IdEmpleado AS "IdEmpleado", Login AS "Login", Nombre AS "Nombre", Apellidos AS "Apellidos")) ORDER BY IdEmpleado))
    FROM Empleados_Datos;
$$ LANGUAGE sql;

CREATE FUNCTION pTPV_IMACASH_Mostradores(iXML xml DEFAULT NULL, oXML INOUT xml DEFAULT NULL) AS $$
    SELECT xmlelement(name "Mostradores", xmlagg(xmlelement(name "Mostrador",
        xmlforest(IdMostrador AS "IdMostrador", Descrip AS "Descrip")) ORDER BY IdMostrador))
    FROM TPV_Mostradores WHERE Activo;
$$ LANGUAGE sql;

-- iXML: <data><fecha>fecha o vacío (hoy)</fecha></data>
CREATE FUNCTION pTPV_IMACASH_Transacciones(iXML xml DEFAULT NULL, oXML INOUT xml DEFAULT NULL) AS $$
    SELECT xmlelement(name "Transacciones", xmlagg(xmlelement(name "Transaccion",
        xmlforest(IdOperacion AS "IdOperacion", Fecha AS "Fecha", Importe AS "Importe", IdImacash AS "IdImacash", IdEstado AS "IdEstado", Resultado AS "Resultado")) ORDER BY IdOperacion))
    FROM TPV_Imacash_Transacciones
    WHERE Fecha::date = COALESCE(NULLIF((xpath('/data/fecha/text()', iXML))[1]::text, '')::timestamp::date, current_date);
$$ LANGUAGE sql;

-- iXML: <Transaccion><IdOperacion/><IdImacash/><IdEstado/><Resultado/></Transaccion>
CREATE FUNCTION pTPV_IMACASH_Transaccion_Actualizar(iXML xml DEFAULT NULL, oXML INOUT xml DEFAULT NULL) AS $$
DECLARE
    vIdOperacion int := (xpath('/Transaccion/IdOperacion/text()', iXML))[1]::text::int;
BEGIN
    UPDATE TPV_Imacash_Transacciones
    SET IdImacash = (xpath('/Transaccion/IdImacash/text()', iXML))[1]::text,
        IdEstado = (xpath('/Transaccion/IdEstado/text()', iXML))[1]::text::int,
        Resultado = (xpath('/Transaccion/Resultado/text()', iXML))[1]::text
    WHERE IdOperacion = vIdOperacion;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'La operación % no existe.', vIdOperacion USING HINT = '16,2';
    END IF;
    oXML := xmlelement(name "Transaccion", xmlforest(vIdOperacion AS "IdOperacion", 'OK' AS "Estado"));
END;
$$ LANGUAGE plpgsql;

-- Documents waiting to be written to disk by GestionDocumental.Documentos.
CREATE TABLE Documentos_Documento_B64 (Id serial PRIMARY KEY, Temporal boolean DEFAULT true, Base64 text, Folder varchar(255), Name varchar(255));
CREATE VIEW vAPI_GestDoc_Documentos AS SELECT Id, Base64, Folder, Name FROM Documentos_Documento_B64 WHERE Temporal;
INSERT INTO Documentos_Documento_B64 (Base64, Folder, Name) VALUES
    (encode(convert_to('Albarán 1', 'UTF8'), 'base64'), '/tmp/calnerel/gestdoc', 'albaran1.txt'),
    (encode(convert_to('Albarán 2', 'UTF8'), 'base64'), '/tmp/calnerel/gestdoc/2026', 'albaran2.txt');
