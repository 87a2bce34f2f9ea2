/*
 * Mirrors data from an expense-ticket service into the local database and pushes local project
 * changes back to that service. SyncProyectos reads each company's pending project operations from
 * pABHTicket_ProyectosSync and applies each one through a remote value call (CreateValor,
 * DesactivarValor, ActivarValor, ActualizarValor or EliminarValor). It then records the outcome,
 * with any error text, through the ProyectoCrear, ProyectoActualizar or ProyectoEliminar
 * procedures. SyncGastos takes each fetched expense through a fixed chain: local relation record,
 * ERP expense, optional document, and an invoice for invoice-type expenses. The company, user,
 * category, payment-method and cost-centre *Crear methods each pass every fetched record to one
 * stored procedure. In the two Sync methods a single row's failure is collected so the batch keeps
 * running, and one exception at the end reports that errors occurred.
 */
using System.Data;
using ApiControllers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ApiObjects;

public partial class ABHTicket
{
    #region Sync

    /// <summary>
    /// Applies each company's pending project operations against the remote field fieldId. Rows are
    /// grouped by their Operacion code: 1 create, 2 deactivate, 3 activate, 4 update and 5 delete,
    /// handled in that order within each company. A remote failure is caught per row and its text
    /// is stored with that row's local record. vError then makes the method throw once all
    /// companies are processed. Failures in the local query or in the recording procedures are not
    /// caught per row and end the whole run.
    /// </summary>
    private void SyncProyectos(string fieldId, ABHTicketEmpresasResult abhTicketEmpresasResult)
    {
        DataSet dataSetQuery;
        // Error text for the current row only; it is cleared after each recording call, so one
        // row's failure is never attached to the next row.
        String vMessage = "";
        // Becomes true when any row fails, in any company, and stays true; it triggers the final
        // exception after the loop.
        Boolean vError = false;
        try
        {
            foreach (ABHTicketEmpresaResult abhTicketEmpresaResult in abhTicketEmpresasResult)
            {
                // One stored-procedure query per company; the company id comes from the fetched
                // list, while fieldId is the same for every company.
                dataSetQuery = ABHTicketProyectosSync(abhTicketEmpresaResult.id);

                // A company with no result set or no pending rows is skipped, and nothing is
                // recorded for it.
                if (dataSetQuery == null || dataSetQuery.Tables.Count == 0 || dataSetQuery.Tables[0].Rows.Count == 0)
                {
                    continue;
                }         

                // DataTable.Select filters on the Operacion column; rows whose code matches none
                // of the five handled values are ignored.
                DataRow[] dataRowsCrear = dataSetQuery.Tables[0].Select("Operacion = 1");
                foreach (DataRow drCrear in dataRowsCrear)
                {
                    ABHTicketValorResult abhTicketValorResult = null;

                    try
                    {
                        // The remote value takes the row's company, label and value, and the
                        // result it returns is what gets recorded locally.
                        abhTicketValorResult = CreateValor(fieldId, new ABHTicketValorParams()
                        {
                            companyId = drCrear["IdTicketEmpresa"].ToString(),
                            label = drCrear["Label"].ToString(),
                            value = drCrear["Value"].ToString()
                        });
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed here so the row is still recorded below with
                        // this text; the prefix names the operation that was attempted.
                        vMessage = "Error creando: " + e.Message;
                        vError = true;
                    }

                    // If the call threw or returned null, a result is rebuilt from the row so the
                    // local record can still be written. Here id stays null because the call
                    // produced none, and global and active default to true.
                    if (abhTicketValorResult == null)
                    {
                        abhTicketValorResult = new ABHTicketValorResult
                        {
                            id = null,
                            global = true,
                            active = true,
                            company_id = Convert.ToInt32(drCrear["IdTicketEmpresa"]),
                            field = fieldId,
                            label = drCrear["Label"].ToString(),
                            value = drCrear["Value"].ToString()
                        };
                    }
                    // An empty vMessage means success, and the procedure call then stores the
                    // current time as the sync date; otherwise the error text is stored and the
                    // date is left null.
                    ABHTicketProyectoCrear(abhTicketValorResult, vMessage);
                    vMessage = "";
                }

                // Operacion 2 deactivates an existing remote value, identified by company, field
                // and IdTicketProyecto.
                DataRow[] dataRowsActualizarDesactivar = dataSetQuery.Tables[0].Select("Operacion = 2");
                foreach (DataRow drActualizarDesactivar in dataRowsActualizarDesactivar)
                {
                    ABHTicketValorResult abhTicketValorResult = null;
                
                    try
                    {
                        abhTicketValorResult = DesactivarValor(new ABHTicketValoresParams
                        {
                            companyId = drActualizarDesactivar["IdTicketEmpresa"].ToString(),
                            fieldId = fieldId,
                            id = drActualizarDesactivar["IdTicketProyecto"].ToString()
                        });
                    }
                    catch (Exception e)
                    {
                        vMessage = "Error desactivando: " + e.Message;
                        vError = true;
                    }

                    // The fallback for a failed or null deactivation copies id, Global and Activo
                    // from the row, so the row's own state is written back together with the error
                    // text.
                    if (abhTicketValorResult == null)
                    {
                        abhTicketValorResult = new ABHTicketValorResult()
                        {
                            id = Convert.ToInt32(drActualizarDesactivar["IdTicketProyecto"]),
                            global = Convert.ToBoolean(drActualizarDesactivar["Global"]),
                            active = Convert.ToBoolean(drActualizarDesactivar["Activo"]),
                            company_id = Convert.ToInt32(drActualizarDesactivar["IdTicketEmpresa"]),
                            field = fieldId,
                            label = drActualizarDesactivar["Label"].ToString(),
                            value = drActualizarDesactivar["Value"].ToString()
                        };
                    }
                    ABHTicketProyectoActualizar(abhTicketValorResult, vMessage);
                    vMessage = "";
                }

                // Operacion 3 works like code 2 but reactivates the value, and the same row-based
                // fallback applies.
                DataRow[] dataRowsActualizarActivar = dataSetQuery.Tables[0].Select("Operacion = 3");
                foreach (DataRow drActualizarActivar in dataRowsActualizarActivar)
                {
                    ABHTicketValorResult abhTicketValorResult = null;
                    try
                    {
                        abhTicketValorResult = ActivarValor(new ABHTicketValoresParams
                        {
                            companyId = drActualizarActivar["IdTicketEmpresa"].ToString(),
                            fieldId = fieldId,
                            id = drActualizarActivar["IdTicketProyecto"].ToString()
                        });
                    }
                    catch (Exception e)
                    {
                        vMessage = "Error activando: " + e.Message;
                        vError = true;
                    }

                    if (abhTicketValorResult == null)
                    {
                        abhTicketValorResult = new ABHTicketValorResult()
                        {
                            id = Convert.ToInt32(drActualizarActivar["IdTicketProyecto"]),
                            global = Convert.ToBoolean(drActualizarActivar["Global"]),
                            active = Convert.ToBoolean(drActualizarActivar["Activo"]),
                            company_id = Convert.ToInt32(drActualizarActivar["IdTicketEmpresa"]),
                            field = fieldId,
                            label = drActualizarActivar["Label"].ToString(),
                            value = drActualizarActivar["Value"].ToString()
                        };
                    }
                    ABHTicketProyectoActualizar(abhTicketValorResult, vMessage);
                    vMessage = "";
                }

                // Operacion 4 sends both the identifying parameters and the new label and value in
                // a single update call.
                DataRow[] dataRowsActualizar = dataSetQuery.Tables[0].Select("Operacion = 4");
                foreach (DataRow drActualizar in dataRowsActualizar)
                {
                    ABHTicketValorResult abhTicketValorResult = null;
                    try
                    {
                        abhTicketValorResult = ActualizarValor(
                        new ABHTicketValoresParams
                        {
                            companyId = drActualizar["IdTicketEmpresa"].ToString(),
                            fieldId = fieldId,
                            id = drActualizar["IdTicketProyecto"].ToString()
                        },
                        new ABHTicketValorParams()
                        {
                            companyId = drActualizar["IdTicketEmpresa"].ToString(),
                            label = drActualizar["Label"].ToString(),
                            value = drActualizar["Value"].ToString()
                        });
                    }
                    catch (Exception e)
                    {
                        vMessage = "Error actualizando: " + e.Message;
                        vError = true;
                    }

                    if (abhTicketValorResult == null)
                    {
                        abhTicketValorResult = new ABHTicketValorResult()
                        {
                            id = Convert.ToInt32(drActualizar["IdTicketProyecto"]),
                            global = Convert.ToBoolean(drActualizar["Global"]),
                            active = Convert.ToBoolean(drActualizar["Activo"]),
                            company_id = Convert.ToInt32(drActualizar["IdTicketEmpresa"]),
                            field = fieldId,
                            label = drActualizar["Label"].ToString(),
                            value = drActualizar["Value"].ToString()
                        };
                    }
                    ABHTicketProyectoActualizar(abhTicketValorResult, vMessage);
                    vMessage = "";
                }

                // Operacion 5 has no result object: the same identifying parameters go to the
                // remote delete and then to the local delete procedure, with the error text if the
                // remote call failed.
                DataRow[] dataRowsEliminar = dataSetQuery.Tables[0].Select("Operacion = 5");
                foreach (DataRow drEliminar in dataRowsEliminar)
                {
                    ABHTicketValoresParams abhTicketValoresParams = new ABHTicketValoresParams()
                    {
                        fieldId = fieldId,
                        companyId = drEliminar["IdTicketEmpresa"].ToString(),
                        id = drEliminar["IdTicketProyecto"].ToString()
                    };

                    try
                    {
                        EliminarValor(abhTicketValoresParams);
                    }
                    catch (Exception e)
                    {
                        vMessage = "Error eliminando: " + e.Message;
                        vError = true;
                    }

                    ABHTicketProyectoEliminar(abhTicketValoresParams, vMessage);
                    vMessage = "";

                    abhTicketValoresParams = null;
                }
            }
            // Reached only after every company has been processed. The per-row messages already
            // stored locally carry the details, and this exception only signals that some rows
            // failed.
            if (vError)
                throw new Exception("Acción ejecutada con errores. Revise el mantenimiento para consultar los errores.");
        }
        catch (Exception ex)
        {
            // Logs with the method name as prefix before passing the exception on; the final "with
            // errors" exception also goes through here.
            _logger.LogError("ABHTicket.SyncProyectos:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Takes each fetched expense through up to four steps over one shared Connection. The steps
    /// are a local relation record (updated when one already exists, otherwise created), an ERP
    /// expense, a document when remote_uri is set, and an invoice when the type is Factura. The
    /// first step that fails records its message through ABHTicketGastoError and skips the rest for
    /// that expense only. Example: an expense whose ERP step fails gets one "Error creando gasto en
    /// ERP" entry and no document or invoice attempt.
    /// </summary>
    private void SyncGastos(ABHTicketGastosResult abhTicketGastosResult)
    {
        Boolean vError = false;
        try
        {
            // The same connection serves every step and the error recorder for the whole batch.
            Connection cn = new Connection(_dbOptions, _dbContext);                

            foreach (ABHTicketGastoResult abhTicketGastoResult in abhTicketGastosResult)
            {
                try
                {
                    // Checks for an existing record by IdTicketGasto. Single quotes in the id are
                    // doubled before it is embedded in the SQL literal, so a'b becomes a''b. A
                    // true result means the relation exists and is updated instead of inserted.
                    if (Convert.ToBoolean(cn.GetValue(@"SELECT 1 FROM ABHTicket_Gastos WHERE IdTicketGasto = '" + abhTicketGastoResult.id?.Replace("'", "''") + "'")))
                    {
                        ABHTicketGastoActualizar(cn, abhTicketGastoResult, null);
                    }
                    else
                    {
                        ABHTicketGastoCrear(cn, abhTicketGastoResult);
                    }
                }
                catch (Exception ex)
                {
                    // The error recorder runs outside any inner try; if it throws, the outer catch
                    // logs the exception and ends the whole batch.
                    ABHTicketGastoError(cn, abhTicketGastoResult.id, "Error creando registro de relación: " + ex.Message);
                    vError = true;
                    continue;
                }
                
                try
                {
                    // Runs only when the relation record succeeded, since a failure above moves
                    // straight on to the next expense.
                    ABHTicketGastoERPCrear(cn, abhTicketGastoResult);
                }
                catch (Exception ex)
                {
                    ABHTicketGastoError(cn, abhTicketGastoResult.id, "Error creando gasto en ERP: " + ex.Message);
                    vError = true;
                    continue;
                }

                try
                {
                    // Expenses without a remote_uri skip the document step; when one is set, the
                    // image fetched by GetGastoImagen is attached in the ERP.
                    if (!String.IsNullOrEmpty(abhTicketGastoResult.remote_uri))
                    {
                        ABHTicketDocumentoERPCrear(cn, abhTicketGastoResult, GetGastoImagen(abhTicketGastoResult.remote_uri));
                    }
                }
                catch (Exception ex)
                {
                    ABHTicketGastoError(cn, abhTicketGastoResult.id, "Error creando documento: " + ex.Message);
                    vError = true;
                    continue;
                }


                try
                {
                    // Non-invoice types leave here. Since this is the last step, continue only
                    // ends the current expense. An empty type_id makes Value throw, and the catch
                    // below records that as an invoice error.
                    if (abhTicketGastoResult.type_id.Value != (int)ABHTicketTipos.Factura)
                    {
                        continue;
                    }

                    ABHTicketFacturaERPCrear(cn, abhTicketGastoResult);
                }
                catch (Exception ex)
                {
                    ABHTicketGastoError(cn, abhTicketGastoResult.id, "Error creando factura de acreedor: " + ex.Message);
                    vError = true;
                }
            }

            // Thrown once after every expense has been tried; the details are in the entries
            // written by ABHTicketGastoError.
            if (vError)
                throw new Exception("Acción ejecutada con errores. Revise el mantenimiento para consultar los errores.");
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.SyncGastos:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Passes every fetched company to pABHTicket_Empresa, one call per record over a shared
    /// connection, mapping API field names to procedure parameter names. Values are forwarded as
    /// they are, nulls included. Any failure stops the loop and is logged and rethrown, so
    /// companies after it are not sent.
    /// </summary>
    private void ABHTicketEmpresaCrear(ABHTicketEmpresasResult abhTicketEmpresasResult)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            foreach (ABHTicketEmpresaResult abhTicketEmpresaResult in abhTicketEmpresasResult)
            {
                // Built fresh for each record so no parameter carries over from the previous
                // company.
                procParams parameters = new procParams();
                parameters.parametros = new List<procParam>();
                parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketEmpresaResult.id });
                parameters.parametros.Add(new procParam { Nombre = "Nombre", Valor = abhTicketEmpresaResult.name });
                parameters.parametros.Add(new procParam { Nombre = "CIF", Valor = abhTicketEmpresaResult.cif });
                parameters.parametros.Add(new procParam { Nombre = "DireccionFiscal", Valor = abhTicketEmpresaResult.fiscal_address });
                parameters.parametros.Add(new procParam { Nombre = "CodigoPostal", Valor = abhTicketEmpresaResult.postal_code });
                parameters.parametros.Add(new procParam { Nombre = "Ciudad", Valor = abhTicketEmpresaResult.city });
                parameters.parametros.Add(new procParam { Nombre = "TelefonoContacto", Valor = abhTicketEmpresaResult.contact_number });
                parameters.parametros.Add(new procParam { Nombre = "EmailContacto", Valor = abhTicketEmpresaResult.contact_email });
                parameters.parametros.Add(new procParam { Nombre = "Idioma", Valor = abhTicketEmpresaResult.language });
                parameters.parametros.Add(new procParam { Nombre = "UsuariosMaximos", Valor = abhTicketEmpresaResult.max_users });
                parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketEmpresaResult.created_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketEmpresaResult.updated_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaBorrado", Valor = abhTicketEmpresaResult.deleted_at });

                cn.EjecutaStore("pABHTicket_Empresa", ref parameters);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketEmpresaCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Follows the company import's pattern for users via pABHTicket_Usuario; status and
    /// company-type ids are forwarded as the values received.
    /// </summary>
    private void ABHTicketUsuarioCrear(ABHTicketUsuariosResult abhTicketUsuariosResult)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            foreach (ABHTicketUsuarioResult abhTicketUsuarioResult in abhTicketUsuariosResult)
            {
                procParams parameters = new procParams();
                parameters.parametros = new List<procParam>();
                parameters.parametros.Add(new procParam { Nombre = "IdTicketUsuario", Valor = abhTicketUsuarioResult.id });
                parameters.parametros.Add(new procParam { Nombre = "Nombre", Valor = abhTicketUsuarioResult.name });
                parameters.parametros.Add(new procParam { Nombre = "Email", Valor = abhTicketUsuarioResult.email });
                parameters.parametros.Add(new procParam { Nombre = "IdEstado", Valor = abhTicketUsuarioResult.status_id });
                parameters.parametros.Add(new procParam { Nombre = "IdTipoEmpresa", Valor = abhTicketUsuarioResult.company_type_id });
                parameters.parametros.Add(new procParam { Nombre = "CustomId", Valor = abhTicketUsuarioResult.custom_id });
                parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketUsuarioResult.created_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketUsuarioResult.updated_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaBorrado", Valor = abhTicketUsuarioResult.deleted_at });

                cn.EjecutaStore("pABHTicket_Usuario", ref parameters);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketUsuarioCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Follows the same pattern for expense categories via pABHTicket_TipoGasto. The parent value
    /// goes to IdTicketTipoGastoPadre, business_category_id to IdTipoNegocio, and the liquidable
    /// flag is passed along as well.
    /// </summary>
    private void ABHTicketCategoriaCrear(ABHTicketCategoriasResult abhTicketCategoriasResult)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            foreach (ABHTicketCategoriaResult abhTicketCategoriaResult in abhTicketCategoriasResult)
            {
                procParams parameters = new procParams();
                parameters.parametros = new List<procParam>();
                parameters.parametros.Add(new procParam { Nombre = "IdTicketTipoGasto", Valor = abhTicketCategoriaResult.id });
                parameters.parametros.Add(new procParam { Nombre = "Nombre", Valor = abhTicketCategoriaResult.name });
                parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketCategoriaResult.company_id });
                parameters.parametros.Add(new procParam { Nombre = "IdTicketTipoGastoPadre", Valor = abhTicketCategoriaResult.parent });
                parameters.parametros.Add(new procParam { Nombre = "IdTipoNegocio", Valor = abhTicketCategoriaResult.business_category_id });
                parameters.parametros.Add(new procParam { Nombre = "Liquidable", Valor = abhTicketCategoriaResult.liquidable });
                parameters.parametros.Add(new procParam { Nombre = "CustomId", Valor = abhTicketCategoriaResult.custom_id });
                parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketCategoriaResult.created_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketCategoriaResult.updated_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaBorrado", Valor = abhTicketCategoriaResult.deleted_at });

                cn.EjecutaStore("pABHTicket_TipoGasto", ref parameters);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketCategoriaCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Follows the same pattern for payment methods via pABHTicket_FormaPago, with only id, name,
    /// company and the three timestamps.
    /// </summary>
    private void ABHTicketFormaPagoCrear(ABHTicketFormasPagoResult abhTicketFormasPagoResult)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            foreach (ABHTicketFormaPagoResult abhTicketFormaPagoResult in abhTicketFormasPagoResult)
            {
                procParams parameters = new procParams();
                parameters.parametros = new List<procParam>();
                parameters.parametros.Add(new procParam { Nombre = "IdTicketFormaPago", Valor = abhTicketFormaPagoResult.id });
                parameters.parametros.Add(new procParam { Nombre = "Nombre", Valor = abhTicketFormaPagoResult.name });
                parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketFormaPagoResult.company_id });
                parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketFormaPagoResult.created_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketFormaPagoResult.updated_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaBorrado", Valor = abhTicketFormaPagoResult.deleted_at });

                cn.EjecutaStore("pABHTicket_FormaPago", ref parameters);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketFormaPagoCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Follows the same pattern for cost centres via pABHTicket_CentroCoste; unlike the other
    /// imports in this class, it also forwards the Activo and Global flags.
    /// </summary>
    private void ABHTicketCentroCosteCrear(ABHTicketCentrosCosteResult abhTicketCentrosCosteResult)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            foreach (ABHTicketCentroCosteResult abhTicketCentroCosteResult in abhTicketCentrosCosteResult)
            {
                procParams parameters = new procParams();
                parameters.parametros = new List<procParam>();
                parameters.parametros.Add(new procParam { Nombre = "IdTicketCentroCoste", Valor = abhTicketCentroCosteResult.id });
                parameters.parametros.Add(new procParam { Nombre = "Codigo", Valor = abhTicketCentroCosteResult.code });
                parameters.parametros.Add(new procParam { Nombre = "Nombre", Valor = abhTicketCentroCosteResult.name });
                parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketCentroCosteResult.company_id });
                parameters.parametros.Add(new procParam { Nombre = "Activo", Valor = abhTicketCentroCosteResult.active });
                parameters.parametros.Add(new procParam { Nombre = "Global", Valor = abhTicketCentroCosteResult.global });
                parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketCentroCosteResult.created_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketCentroCosteResult.updated_at });
                parameters.parametros.Add(new procParam { Nombre = "FechaBorrado", Valor = abhTicketCentroCosteResult.deleted_at });

                cn.EjecutaStore("pABHTicket_CentroCoste", ref parameters);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketCentroCosteCrear:" + ex.ToString());
            throw ex;
        }
    }
        
    /// <summary>
    /// Counterpart of ABHTicketProyectosSync for clients: returns one company's pending client rows
    /// from pABHTicket_ClientesSync exactly as the query produced them, which may mean no tables or
    /// no rows.
    /// </summary>
    private DataSet ABHTicketClientesSync(int IdTicketEmpresa)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = IdTicketEmpresa });

            DataSet dataSet = cn.GetDataSet("pABHTicket_ClientesSync", CommandType.StoredProcedure, null, null, parameters);
            // Setting the local to null only drops the reference; the returned DataSet is a
            // disconnected copy and does not depend on cn.
            cn = null;

            return dataSet;
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHSign.ABHTicketClientesSync:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Records one client value locally via pABHTicket_ClienteCrear: value is sent as IdCliente,
    /// label as Cliente and id as IdTicketCliente, plus the active and global flags. With an empty
    /// mensaje the sync date is the current time. Otherwise the date is null and the message is
    /// stored, so mensaje "Error creando: timeout" gives a null FechaSincronizacion.
    /// </summary>
    private void ABHTicketClienteCrear(ABHTicketValorResult abhTicketValorResult, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdCliente", Valor = abhTicketValorResult.value });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValorResult.company_id });
            parameters.parametros.Add(new procParam { Nombre = "Cliente", Valor = abhTicketValorResult.label });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketCliente", Valor = abhTicketValorResult.id });
            parameters.parametros.Add(new procParam { Nombre = "Activo", Valor = abhTicketValorResult.active });
            parameters.parametros.Add(new procParam { Nombre = "Global", Valor = abhTicketValorResult.global });
            parameters.parametros.Add(new procParam { Nombre = "FechaSincronizacion", Valor = String.IsNullOrEmpty(mensaje) ? DateTime.Now : null });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ClienteCrear", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketClienteCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Uses the same parameter mapping and sync-date rule as ABHTicketClienteCrear, but calls
    /// pABHTicket_ClienteActualizar.
    /// </summary>
    private void ABHTicketClienteActualizar(ABHTicketValorResult abhTicketValorResult, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdCliente", Valor = abhTicketValorResult.value });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValorResult.company_id });
            parameters.parametros.Add(new procParam { Nombre = "Cliente", Valor = abhTicketValorResult.label });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketCliente", Valor = abhTicketValorResult.id });
            parameters.parametros.Add(new procParam { Nombre = "Activo", Valor = abhTicketValorResult.active });
            parameters.parametros.Add(new procParam { Nombre = "Global", Valor = abhTicketValorResult.global });
            parameters.parametros.Add(new procParam { Nombre = "FechaSincronizacion", Valor = String.IsNullOrEmpty(mensaje) ? DateTime.Now : null });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ClienteActualizar", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketClienteActualizar:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Only the company, the ticket-side id and the message are sent, with no sync date, so success
    /// and failure differ only in whether Mensaje is empty.
    /// </summary>
    private void ABHTicketClienteEliminar(ABHTicketValoresParams abhTicketValoresParam, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValoresParam.companyId });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketCliente", Valor = abhTicketValoresParam.id });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ClienteEliminar", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketClienteEliminar:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Loads, for one company, the project rows that SyncProyectos dispatches by their Operacion
    /// code. Those rows must carry IdTicketEmpresa, IdTicketProyecto, Label, Value, Global and
    /// Activo. The DataSet is returned as the query produced it, so the caller checks for null or
    /// empty.
    /// </summary>
    private DataSet ABHTicketProyectosSync(int IdTicketEmpresa)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = IdTicketEmpresa });

            DataSet dataSet = cn.GetDataSet("pABHTicket_ProyectosSync", CommandType.StoredProcedure, null, null, parameters);
            cn = null;

            return dataSet;
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHSign.ABHTicketProyectosSync:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Records a create outcome locally: value becomes IdProyecto, label becomes Proyecto, and id
    /// becomes IdTicketProyecto, which is null when the remote create produced no result. The sync
    /// date is set only when mensaje is empty.
    /// </summary>
    private void ABHTicketProyectoCrear(ABHTicketValorResult abhTicketValorResult, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdProyecto", Valor = abhTicketValorResult.value });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValorResult.company_id });
            parameters.parametros.Add(new procParam { Nombre = "Proyecto", Valor = abhTicketValorResult.label });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketProyecto", Valor = abhTicketValorResult.id });
            parameters.parametros.Add(new procParam { Nombre = "Activo", Valor = abhTicketValorResult.active });
            parameters.parametros.Add(new procParam { Nombre = "Global", Valor = abhTicketValorResult.global });
            parameters.parametros.Add(new procParam { Nombre = "FechaSincronizacion", Valor = String.IsNullOrEmpty(mensaje) ? DateTime.Now : null });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ProyectoCrear", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketProyectoCrear:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Shared by operations 2, 3 and 4 of SyncProyectos; the procedure receives the full state
    /// (flags, label and value) rather than the kind of change.
    /// </summary>
    private void ABHTicketProyectoActualizar(ABHTicketValorResult abhTicketValorResult, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdProyecto", Valor = abhTicketValorResult.value });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValorResult.company_id });
            parameters.parametros.Add(new procParam { Nombre = "Proyecto", Valor = abhTicketValorResult.label });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketProyecto", Valor = abhTicketValorResult.id });
            parameters.parametros.Add(new procParam { Nombre = "Activo", Valor = abhTicketValorResult.active });
            parameters.parametros.Add(new procParam { Nombre = "Global", Valor = abhTicketValorResult.global });
            parameters.parametros.Add(new procParam { Nombre = "FechaSincronizacion", Valor = String.IsNullOrEmpty(mensaje) ? DateTime.Now : null });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ProyectoActualizar", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketProyectoActualizar:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Called after every remote delete attempt, whether it succeeded or not; an empty mensaje
    /// marks success.
    /// </summary>
    private void ABHTicketProyectoEliminar(ABHTicketValoresParams abhTicketValoresParam, string mensaje)
    {
        try
        {
            Connection cn = new Connection(_dbOptions, _dbContext);
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketValoresParam.companyId });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketProyecto", Valor = abhTicketValoresParam.id });
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = mensaje });

            cn.EjecutaStore("pABHTicket_ProyectoEliminar", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketProyectoEliminar:" + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Inserts the local relation record for one expense via pABHTicket_GastoCrear. cn may be null,
    /// in which case a new connection is created for this call; SyncGastos passes its shared one.
    /// </summary>
    private void ABHTicketGastoCrear(Connection cn, ABHTicketGastoResult abhTicketGastosResult)
    {
        try
        {
            if (cn == null)
            {
                cn = new Connection(_dbOptions, _dbContext);
            }
            procParams parameters = new procParams();
            parameters.parametros = new List<procParam>();

            parameters.parametros.Add(new procParam { Nombre = "IdTicketGasto", Valor = abhTicketGastosResult.id });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketEmpresa", Valor = abhTicketGastosResult.company_id });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketUsuario", Valor = abhTicketGastosResult.user_id });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketTipoGasto", Valor = abhTicketGastosResult.category_id });
            parameters.parametros.Add(new procParam { Nombre = "TicketFormaPago", Valor = abhTicketGastosResult.payment_method });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketCentroCoste", Valor = abhTicketGastosResult.cost_center_id });
            parameters.parametros.Add(new procParam { Nombre = "TypeId", Valor = abhTicketGastosResult.type_id });
            parameters.parametros.Add(new procParam { Nombre = "StatusId", Valor = abhTicketGastosResult.status_id });
            parameters.parametros.Add(new procParam { Nombre = "RemoteURI", Valor = abhTicketGastosResult.remote_uri });
            parameters.parametros.Add(new procParam { Nombre = "Amount", Valor = abhTicketGastosResult.amount });
            parameters.parametros.Add(new procParam { Nombre = "Rate", Valor = abhTicketGastosResult.rate });
            parameters.parametros.Add(new procParam { Nombre = "Currency", Valor = abhTicketGastosResult.currency });
            parameters.parametros.Add(new procParam { Nombre = "Date", Valor = abhTicketGastosResult.date });
            parameters.parametros.Add(new procParam { Nombre = "CIF", Valor = abhTicketGastosResult.cif });
            parameters.parametros.Add(new procParam { Nombre = "Name", Valor = abhTicketGastosResult.name });
            parameters.parametros.Add(new procParam { Nombre = "TicketNum", Valor = abhTicketGastosResult.ticket_num });
            parameters.parametros.Add(new procParam { Nombre = "Comments", Valor = abhTicketGastosResult.comments });
            // custom_fields and taxes are sent as JSON text, or as null when they are absent.
            parameters.parametros.Add(new procParam { Nombre = "CustomFields", Valor = abhTicketGastosResult.custom_fields == null ? null : abhTicketGastosResult.custom_fields.ToString() });
            parameters.parametros.Add(new procParam { Nombre = "Taxes", Valor = abhTicketGastosResult.taxes == null ? null : abhTicketGastosResult.taxes.ToString() });
            parameters.parametros.Add(new procParam { Nombre = "DepartmentId", Valor = abhTicketGastosResult.department_id });
            parameters.parametros.Add(new procParam { Nombre = "ReportId", Valor = abhTicketGastosResult.report_id });
            parameters.parametros.Add(new procParam { Nombre = "Distance", Valor = abhTicketGastosResult.distance });
            parameters.parametros.Add(new procParam { Nombre = "UnitPrice", Valor = abhTicketGastosResult.unit_price });
            parameters.parametros.Add(new procParam { Nombre = "FechaCreacion", Valor = abhTicketGastosResult.created_at });
            parameters.parametros.Add(new procParam { Nombre = "FechaActualizacion", Valor = abhTicketGastosResult.updated_at });
            // Mensaje is always null here; expense errors are recorded separately through
            // ABHTicketGastoError.
            parameters.parametros.Add(new procParam { Nombre = "Mensaje", Valor = null });

            // SelectToken returns null when the path is missing, so an expense without client,
            // project or facturable entries sends nulls. Example: custom_fields {client:[{id:12}],
            // project:[{id:7}], facturable:true} gives IdTicketCliente 12, IdTicketProyecto 7 and
            // Facturable true. Only the first client and project entries are read.
            JToken ticketClienteID = abhTicketGastosResult.custom_fields == null ? null : abhTicketGastosResult.custom_fields.SelectToken("client[0].id");
            JToken ticketProyectoID = abhTicketGastosResult.custom_fields == null ? null : abhTicketGastosResult.custom_fields.SelectToken("project[0].id");
            JToken facturable = abhTicketGastosResult.custom_fields == null ? null : abhTicketGastosResult.custom_fields.SelectToken("facturable");
            parameters.parametros.Add(new procParam { Nombre = "IdTicketProyecto", Valor = ticketProyectoID });
            parameters.parametros.Add(new procParam { Nombre = "IdTicketCliente", Valor = ticketClienteID });
            parameters.parametros.Add(new procParam { Nombre = "Facturable", Valor = facturable });

            cn.EjecutaStore("pABHTicket_GastoCrear", ref parameters);
        }
        catch (Exception ex)
        {
            _logger.LogError("ABHTicket.ABHTicketGastoCrear:" + ex.ToString());
            throw ex;
        }
    }
    #endregion
}
