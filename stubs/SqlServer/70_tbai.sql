-- TicketBAI objects of the ERP (SQL Server stand-in), as Certificado.cs uses them: the equipo's certificate, the documents
-- to sign and the Hacienda Foral parameters. Certificates are not shipped: the tests make them (a small CA and a leaf).

-- PFX of each equipo and its password AES-encrypted with ApiEncryption
CREATE TABLE TBAI_Certificados (
  NombreEquipo varchar(50) PRIMARY KEY,
  Certificado bytea,
  NumSerieEquipo varchar(50),
  ClaveCertificado varchar(255)
);

-- Documents of each equipo: the generated XML (xml and text), and what signing stores
CREATE TABLE vTBAI_Identificativo (
  IdDoc int PRIMARY KEY,
  Equipo varchar(50) NOT NULL,
  Anulacion boolean NOT NULL DEFAULT false,
  XMLGenerado xml,
  Generado text,
  XMLFirmado xml,
  Firmado text,
  IdentificativoTBAI varchar(39),
  SerieFacturaAnterior varchar(20),
  NumFacturaAnterior varchar(20),
  FechaExpedicionFacturaAnterior varchar(10),
  SignatureValueFirmaFacturaAnterior varchar(100),
  urlQR varchar(500),
  QR bytea
);

-- Whether the certificate must belong to the equipo (its CN equal to NumSerieEquipo): parameter TBAI_NUMSERIEEQUIPO_OBLIGATORIO
CREATE FUNCTION funTblTBAI_NumSerieEquipo() RETURNS TABLE (Obligatorio boolean) LANGUAGE plpgsql STABLE AS $$
BEGIN
  RETURN QUERY SELECT coalesce((SELECT upper(Valor) IN ('1', 'ON', 'S', 'SI') FROM Lornevan_Configuracion
                                WHERE Parametro = 'TBAI_NUMSERIEEQUIPO_OBLIGATORIO' LIMIT 1), false);
END $$;

-- Signature policy and QR address of the Hacienda Foral of the company (parameter TBAI_PROVINCIA, e.g. _BIZKAIA):
-- parameters TBAI_URL_POLITICA_FIRMA<provincia>, TBAI_URL_POLITICA_FIRMA<provincia>_HASH and TBAI_URL_QR<provincia>
CREATE FUNCTION funTblTBAI_getParametrosHaciendaForal(IdDoc int)
  RETURNS TABLE (urlFirma varchar, hashFirma varchar, NombreProvincia varchar, urlQR varchar) LANGUAGE plpgsql STABLE AS $$
DECLARE provincia varchar := coalesce((SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'TBAI_PROVINCIA' LIMIT 1), '');
BEGIN
  RETURN QUERY SELECT
    coalesce((SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'TBAI_URL_POLITICA_FIRMA' || provincia LIMIT 1), '')::varchar,
    coalesce((SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'TBAI_URL_POLITICA_FIRMA' || provincia || '_HASH' LIMIT 1), '')::varchar,
    provincia,
    coalesce((SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'TBAI_URL_QR' || provincia LIMIT 1), '')::varchar;
END $$;

INSERT INTO Lornevan_Configuracion (Parametro, Valor) VALUES
  ('TBAI_NUMSERIEEQUIPO_OBLIGATORIO', '1'),
  ('TBAI_PROVINCIA', '_BIZKAIA'),
  ('TBAI_URL_POLITICA_FIRMA_BIZKAIA', 'https://www.batuz.eus/fitxategiak/batuz/ticketbai/sinadura_elektronikoaren_zehaztapenak_especificaciones_de_la_firma_electronica_v1_0.pdf'),
  ('TBAI_URL_POLITICA_FIRMA_BIZKAIA_HASH', 'Quzn98x3PMbSHwbUzaj5f5KOpiH0u8bvmwbbbNkO9Es='),
  ('TBAI_URL_QR_BIZKAIA', 'https://batuz.eus/QRTBAI/');

-- Example: two invoices and the cancellation of the first, generated on equipo CAJA1 and waiting to be signed
INSERT INTO vTBAI_Identificativo (IdDoc, Equipo, Anulacion, Generado) VALUES
  (1, 'CAJA1', false, '<T:TicketBai xmlns:T="urn:ticketbai:emision"><Cabecera><IDVersionTBAI>1.2</IDVersionTBAI></Cabecera><Sujetos><Emisor><NIF>B12345678</NIF><ApellidosNombreRazonSocial>Comercial Ejemplo SL</ApellidosNombreRazonSocial></Emisor></Sujetos><Factura><CabeceraFactura><SerieFactura>TK</SerieFactura><NumFactura>1</NumFactura><FechaExpedicionFactura>01-12-2026</FechaExpedicionFactura><HoraExpedicionFactura>10:15:00</HoraExpedicionFactura></CabeceraFactura><DatosFactura><DescripcionFactura>Venta</DescripcionFactura><ImporteTotalFactura>12.10</ImporteTotalFactura></DatosFactura></Factura><HuellaTBAI><Software><LicenciaTBAI>TBAIBI00000000PRUEBA</LicenciaTBAI></Software></HuellaTBAI></T:TicketBai>'),
  (2, 'CAJA1', false, '<T:TicketBai xmlns:T="urn:ticketbai:emision"><Cabecera><IDVersionTBAI>1.2</IDVersionTBAI></Cabecera><Sujetos><Emisor><NIF>B12345678</NIF><ApellidosNombreRazonSocial>Comercial Ejemplo SL</ApellidosNombreRazonSocial></Emisor></Sujetos><Factura><CabeceraFactura><SerieFactura>TK</SerieFactura><NumFactura>2</NumFactura><FechaExpedicionFactura>01-12-2026</FechaExpedicionFactura><HoraExpedicionFactura>11:40:00</HoraExpedicionFactura></CabeceraFactura><DatosFactura><DescripcionFactura>Venta</DescripcionFactura><ImporteTotalFactura>30.25</ImporteTotalFactura></DatosFactura></Factura><HuellaTBAI><Software><LicenciaTBAI>TBAIBI00000000PRUEBA</LicenciaTBAI></Software></HuellaTBAI></T:TicketBai>'),
  (3, 'CAJA1', true, '<T:AnulaTicketBai xmlns:T="urn:ticketbai:anulacion"><Cabecera><IDVersionTBAI>1.2</IDVersionTBAI></Cabecera><IDFactura><Emisor><NIF>B12345678</NIF><ApellidosNombreRazonSocial>Comercial Ejemplo SL</ApellidosNombreRazonSocial></Emisor><CabeceraFactura><SerieFactura>TK</SerieFactura><NumFactura>1</NumFactura><FechaExpedicionFactura>01-12-2026</FechaExpedicionFactura></CabeceraFactura></IDFactura><HuellaTBAI><Software><LicenciaTBAI>TBAIBI00000000PRUEBA</LicenciaTBAI></Software></HuellaTBAI></T:AnulaTicketBai>');
UPDATE vTBAI_Identificativo SET XMLGenerado = Generado::xml;
