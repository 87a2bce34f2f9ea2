-- Stand-in ERP objects for printing (issue 5): the report catalogue, the print queue that the print service
-- stand-in (stubs/PrintService) works, and AhoraAPI_ImprimirDocumento, which queues a print for Print.cs.
-- The PDFs of the queue go to the folder that Lornevan_Configuracion PATHFICHEROS names.

CREATE TABLE LORNEVAN_Listados (
    Objeto varchar(50) NOT NULL,
    Listado varchar(255) NOT NULL,
    Descrip varchar(255),
    Activo boolean NOT NULL DEFAULT true,
    Orden int NOT NULL DEFAULT 0,
    Listado_Defecto boolean NOT NULL DEFAULT false,
    PRIMARY KEY (Objeto, Listado)
);

INSERT INTO LORNEVAN_Listados (Objeto, Listado, Descrip, Activo, Orden, Listado_Defecto) VALUES
    ('Factura', 'Factura.rpt', 'Factura', true, 1, true),
    ('Factura', 'FacturaValorada.rpt', 'Factura valorada', true, 2, false),
    ('Factura', 'FacturaAntigua.rpt', 'Factura (formato antiguo)', false, 3, false),
    ('Albaran', 'Albaran.rpt', 'Albarán de entrega', true, 1, true);

CREATE TABLE ServicioEnvioEstado (
    IdEstado int PRIMARY KEY,
    Estado varchar(50) NOT NULL
);

INSERT INTO ServicioEnvioEstado VALUES (0, 'Pendiente'), (1, 'En proceso'), (2, 'Generado'), (4, 'Error'), (5, 'Cancelado');

CREATE TABLE ServicioEnvioImpresion (
    IdImpresion serial PRIMARY KEY,
    Objeto varchar(50) NOT NULL,
    IdDocumento int,
    Condicion text,
    Listado varchar(255) NOT NULL,
    IdEstado int NOT NULL DEFAULT 0 REFERENCES ServicioEnvioEstado,
    TextoError text,
    NombreFichero text,
    FechaAlta timestamp NOT NULL DEFAULT now()
);

-- @xmlParametros: <data><Objeto/><IdDocumento/> or <Condicion/><Listado/></data>.
-- @oXML: <Impresion><Estado>OK</Estado><IdImpresion/></Impresion>, or Estado ERROR with Mensaje.
-- Without a Listado the object's first active report (by Orden) is printed, as Print.GetReportFile picks it.
CREATE FUNCTION AhoraAPI_ImprimirDocumento(xmlParametros text, INOUT oXML xml DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
    p record;
    vListado text;
    vMensaje text;
    vId int;
BEGIN
    SELECT * INTO p FROM XMLTABLE('/data' PASSING CAST(xmlParametros AS xml) COLUMNS
        Objeto text PATH 'Objeto', IdDocumento text PATH 'IdDocumento', Condicion text PATH 'Condicion', Listado text PATH 'Listado');

    IF coalesce(p.Listado, '') = '' THEN
        SELECT L.Listado INTO vListado FROM LORNEVAN_Listados L WHERE L.Objeto = p.Objeto AND L.Activo ORDER BY L.Orden LIMIT 1;
        vMensaje := format('El objeto %s no tiene listados activos.', p.Objeto);
    ELSE
        SELECT L.Listado INTO vListado FROM LORNEVAN_Listados L WHERE L.Objeto = p.Objeto AND L.Listado = p.Listado AND L.Activo;
        vMensaje := format('El listado %s no está activo para el objeto %s.', p.Listado, p.Objeto);
    END IF;

    IF vListado IS NULL THEN
        oXML := xmlelement(name "Impresion", xmlelement(name "Estado", 'ERROR'), xmlelement(name "Mensaje", vMensaje));
        RETURN;
    END IF;

    INSERT INTO ServicioEnvioImpresion (Objeto, IdDocumento, Condicion, Listado)
    VALUES (p.Objeto, NULLIF(p.IdDocumento, '')::int, NULLIF(p.Condicion, ''), vListado)
    RETURNING IdImpresion INTO vId;

    oXML := xmlelement(name "Impresion", xmlelement(name "Estado", 'OK'), xmlelement(name "IdImpresion", vId));
END $$;
