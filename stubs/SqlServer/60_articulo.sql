-- Article and family images (issue 6): GET api/Articulo/Imagen (pB2B_Articulo_Imagen), GET api/Articulo/Imagen/{Id} and api/TPV/Imagen/{Id}
-- (vImagenes_Articulos, vImagenes_Articulos_Familia, funTblValorParametro('PATHIMAGENES')). PATHIMAGENES is set in 10_api.sql;
-- the image files themselves are made by the tests.

CREATE TABLE Articulos_Imagenes (IdArticulo varchar(50), NombreFichero varchar(255), Principal boolean DEFAULT false);
CREATE TABLE Familias_Imagenes (IdFamilia varchar(50), NombreFichero varchar(255), Principal boolean DEFAULT false);

CREATE VIEW vImagenes_Articulos AS
SELECT IdArticulo, NombreFichero, Principal::int AS Principal FROM Articulos_Imagenes;

CREATE VIEW vImagenes_Articulos_Familia AS
SELECT IdFamilia, NombreFichero, Principal::int AS Principal FROM Familias_Imagenes;

INSERT INTO Articulos_Imagenes (IdArticulo, NombreFichero, Principal) VALUES
('ART001', 'art001.png', true),
('ART002', 'art002.jpg', true),
('ART002', 'art002-detalle.jpg', false);
-- ART003: article without image

INSERT INTO Familias_Imagenes (IdFamilia, NombreFichero, Principal) VALUES
('FAM01', 'fam01.jpg', true);

-- Main image of the article: <Articulo><PathImagen>full path</PathImagen></Articulo>, or no oXML when it has none.
CREATE FUNCTION pB2B_Articulo_Imagen(iXML xml, oXML INOUT xml) AS $$
DECLARE
  vIdArticulo varchar;
  vNombreFichero varchar;
  vPathImagenes varchar;
BEGIN
  SELECT X.IdArticulo INTO vIdArticulo FROM XMLTABLE('/Articulo' PASSING iXML COLUMNS IdArticulo varchar PATH 'IdArticulo') AS X;

  SELECT I.NombreFichero INTO vNombreFichero FROM vImagenes_Articulos I WHERE I.IdArticulo = vIdArticulo AND I.Principal = 1;
  IF vNombreFichero IS NULL THEN
    oXML := NULL;
    RETURN;
  END IF;

  SELECT P.Valor INTO vPathImagenes FROM funTblValorParametro('PATHIMAGENES') AS P;
  oXML := xmlelement(name "Articulo", xmlelement(name "PathImagen", rtrim(vPathImagenes, '/') || '/' || vNombreFichero));
END
$$ LANGUAGE plpgsql;
