-- SQL Server stand-in for tests and tries: the updater's objects (issue 10). Conventions in 00_base.sql.

-- Update records: one row per preparation/update from VersionOrigen to VersionDestino; IdEstado is ApiObjects.UpdateRecordState
-- (0 Creada, 1 PreparandoActualizacion, 2 ListoParaActualizar, 3 EjecutandoActualizacion, 4 Actualizada,
--  -1 ErrorPreparandoActualizacion, -2 ErrorEjecutandoActualizacion, -3 PreparacionCancelada, -4 ActualizacionCancelada).
CREATE TABLE Ahora_Actualizaciones (IdActualizacion serial PRIMARY KEY, VersionOrigen varchar(20), VersionDestino varchar(20),
  IdEstado int NOT NULL DEFAULT 0, Script text, PasosScript int NOT NULL DEFAULT 0, ChecksumDB int NOT NULL DEFAULT 0, Mensaje text,
  FechaCreacion timestamp NOT NULL DEFAULT getdate(), FechaPreparacion timestamp, FechaFinPreparacion timestamp,
  FechaEjecucion timestamp, FechaFinEjecucion timestamp);

CREATE TABLE Ahora_Sesion_Desconexion (Spid int, IdEmpleado int, IdAplic varchar(50), Desde varchar(100), IdDocSesion int,
  Mensaje varchar(500), Fecha timestamp NOT NULL DEFAULT getdate());

INSERT INTO Lornevan_Configuracion (Parametro, Valor, IdDelegacion) VALUES
  ('PRODUCTO_NOMBRE', 'CalneRel', -1),
  ('PRODUCTO_VERSION', '5.1.0.0', -1),
  ('PATHACTUALIZACION', '/tmp/calnerel/actualizaciones', -1),
  ('PATHLISTADOS', '/tmp/calnerel/listados', -1),
  ('PATHIMPORTACION', '/tmp/calnerel/importacion', -1),
  ('HABILITAR_EFACTURA', '0', -1)
ON CONFLICT DO NOTHING;

-- zVersion: the installed product version
CREATE FUNCTION zVersion() RETURNS TABLE (Parametro varchar, Valor varchar) LANGUAGE sql STABLE AS $$
  SELECT C.Parametro, C.Valor FROM Lornevan_Configuracion C WHERE C.Parametro IN ('PRODUCTO_VERSION', 'VERSION', 'HOTFIX') AND C.IdDelegacion = -1 $$;

-- zRecompilaTodo: recompiles every module (nothing to recompile here)
CREATE FUNCTION zRecompilaTodo(Informar int DEFAULT 0, SoloInvalidos int DEFAULT 1) RETURNS void LANGUAGE sql AS $$ SELECT $$;

-- A new update record from the installed version to VersionDestino
CREATE FUNCTION pRenravia_Actualizaciones_GenerarRegistro(VersionDestino varchar) RETURNS void LANGUAGE sql AS $$
  INSERT INTO Ahora_Actualizaciones (VersionOrigen, VersionDestino, IdEstado)
  SELECT (SELECT C.Valor FROM Lornevan_Configuracion C WHERE C.Parametro = 'PRODUCTO_VERSION' AND C.IdDelegacion = -1),
         pRenravia_Actualizaciones_GenerarRegistro.VersionDestino, 0 $$;

-- Ends an update: record updated, installed version set
CREATE FUNCTION pAhora_Actualizaciones_FinalizarActualizacion(IdActualizacion int, Version varchar) RETURNS void LANGUAGE sql AS $$
  UPDATE Ahora_Actualizaciones SET IdEstado = 4, FechaFinEjecucion = getdate()
  WHERE Ahora_Actualizaciones.IdActualizacion = pAhora_Actualizaciones_FinalizarActualizacion.IdActualizacion;
  UPDATE Lornevan_Configuracion SET Valor = pAhora_Actualizaciones_FinalizarActualizacion.Version
  WHERE Parametro = 'PRODUCTO_VERSION' AND IdDelegacion = -1 $$;
