/*
 * Holds the expense-ticket part of ABHTicket: two enums, private helpers that save an expense
 * record into the database through stored procedures, and plain classes for request parameters and
 * deserialized results. Every helper follows one pattern. It uses the given Connection or builds
 * one from _dbOptions and _dbContext, fills a procParams list with named values, runs one
 * procedure through EjecutaStore, and on failure logs the exception under its own name and throws
 * it again. Each *Result wrapper keeps a public data list and a GetEnumerator method, which lets
 * foreach walk the wrapper directly.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ApiControllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Status of an expense. ABHTicketGastoResult.status_id uses this type, so Pendiente stands
        /// for 0 and Confirmado for 1.
        /// </summary>
        public enum ABHTicketEstados
        {
            Pendiente = 0,
            Confirmado = 1
        }

        /// <summary>
        /// Kinds of expense, with explicit values 0 to 2. Changing a value changes the number that
        /// any code casting to or from this enum sees.
        /// </summary>
        public enum ABHTicketTipos
        {
            Ticket = 0,
            Factura = 1,
            Kilometraje = 2
        }

        /// <summary>
        /// Sends one expense, field by field, plus a free-text message to
        /// pABHTicket_GastoActualizar. Each Nombre must match a parameter of that procedure, so
        /// renaming one here breaks the call even though it still compiles. Nullable fields are
        /// passed as null when they are absent in the record.
        /// </summary>
        private void ABHTicketGastoActualizar(Connection cn, ABHTicketGastoResult abhTicketGastosResult, string mensaje)
        {
            try
            {
                // A null cn means a fresh Connection is built for this one call. Passing one in
                // lets the caller run several procedures on the same connection.
                if (cn == null) cn = new Connection(_dbOptions, _dbContext);

                procParams spparams = new procParams();
                spparams.parametros = new List<procParam>();
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketGasto", Valor = abhTicketGastosResult.id });
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketEmpresa", Valor = abhTicketGastosResult.company_id });
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketUsuario", Valor = abhTicketGastosResult.user_id });
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketTipoGasto", Valor = abhTicketGastosResult.category_id });
                spparams.parametros.Add(new procParam() { Nombre = "TicketFormaPago", Valor = abhTicketGastosResult.payment_method });
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketCentroCoste", Valor = abhTicketGastosResult.cost_center_id });
                spparams.parametros.Add(new procParam() { Nombre = "TypeId", Valor = abhTicketGastosResult.type_id });
                // status_id holds an ABHTicketEstados member, so Valor receives the boxed enum
                // rather than a plain int.
                spparams.parametros.Add(new procParam() { Nombre = "StatusId", Valor = abhTicketGastosResult.status_id });
                spparams.parametros.Add(new procParam() { Nombre = "RemoteURI", Valor = abhTicketGastosResult.remote_uri });
                spparams.parametros.Add(new procParam() { Nombre = "Amount", Valor = abhTicketGastosResult.amount });
                spparams.parametros.Add(new procParam() { Nombre = "Rate", Valor = abhTicketGastosResult.rate });
                spparams.parametros.Add(new procParam() { Nombre = "Currency", Valor = abhTicketGastosResult.currency });
                spparams.parametros.Add(new procParam() { Nombre = "Date", Valor = abhTicketGastosResult.date });
                spparams.parametros.Add(new procParam() { Nombre = "CIF", Valor = abhTicketGastosResult.cif });
                spparams.parametros.Add(new procParam() { Nombre = "Name", Valor = abhTicketGastosResult.name });
                spparams.parametros.Add(new procParam() { Nombre = "TicketNum", Valor = abhTicketGastosResult.ticket_num });
                spparams.parametros.Add(new procParam() { Nombre = "Comments", Valor = abhTicketGastosResult.comments });
                // JSON objects and arrays are sent as their JSON text. ToString on a JObject gives
                // indented JSON, so {"facturable": true} becomes a multi-line string. A missing
                // object is sent as null instead of calling ToString on null.
                spparams.parametros.Add(new procParam() { Nombre = "CustomFields", Valor = (abhTicketGastosResult.custom_fields == null) ? null : abhTicketGastosResult.custom_fields.ToString() });
                spparams.parametros.Add(new procParam() { Nombre = "Taxes", Valor = (abhTicketGastosResult.taxes == null) ? null : abhTicketGastosResult.taxes.ToString() });
                spparams.parametros.Add(new procParam() { Nombre = "DepartmentId", Valor = abhTicketGastosResult.department_id });
                spparams.parametros.Add(new procParam() { Nombre = "ReportId", Valor = abhTicketGastosResult.report_id });
                spparams.parametros.Add(new procParam() { Nombre = "Distance", Valor = abhTicketGastosResult.distance });
                spparams.parametros.Add(new procParam() { Nombre = "UnitPrice", Valor = abhTicketGastosResult.unit_price });
                spparams.parametros.Add(new procParam() { Nombre = "FechaCreacion", Valor = abhTicketGastosResult.created_at });
                spparams.parametros.Add(new procParam() { Nombre = "FechaActualizacion", Valor = abhTicketGastosResult.updated_at });
                spparams.parametros.Add(new procParam() { Nombre = "Mensaje", Valor = mensaje });
                // Pulls three values out of custom_fields by path: the id of the first element of
                // the client array, the id of the first project, and the facturable value.
                // SelectToken returns null when the path is absent. For example, {"client": []}
                // yields null for the client, while {"client":[{"id":7}]} yields the token 7.
                JToken ticketClienteID = (abhTicketGastosResult.custom_fields == null) ? null : abhTicketGastosResult.custom_fields.SelectToken("client[0].id");
                JToken project = (abhTicketGastosResult.custom_fields == null) ? null : abhTicketGastosResult.custom_fields.SelectToken("project[0].id");
                JToken billable = (abhTicketGastosResult.custom_fields == null) ? null : abhTicketGastosResult.custom_fields.SelectToken("facturable");
                // These pass JToken values, not strings or numbers, so how they reach the
                // procedure depends on how EjecutaStore converts Valor.
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketProyecto", Valor = project });
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketCliente", Valor = ticketClienteID });
                spparams.parametros.Add(new procParam() { Nombre = "Facturable", Valor = billable });
                
                cn.EjecutaStore("pABHTicket_GastoActualizar", ref spparams);
            }
            catch (Exception exc)
            {
                // Logs with the method name as a prefix, then throws again so the caller still
                // sees the failure; nothing is swallowed here.
                _logger.LogError($"ABHTicket.ABHTicketGastoActualizar:" + exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Stores a message against an expense identified only by its id, through
        /// pABHTicket_GastoError, without needing the full result object.
        /// </summary>
        private void ABHTicketGastoError(Connection cn, string IdTicketGasto, string mensaje)
        {
            try
            {
                if (cn == null) cn = new Connection(_dbOptions, _dbContext);

                procParams spparams = new procParams();
                spparams.parametros = new List<procParam>();
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketGasto", Valor = IdTicketGasto });
                spparams.parametros.Add(new procParam() { Nombre = "Mensaje", Valor = mensaje });

                cn.EjecutaStore("pABHTicket_GastoError", ref spparams);
            }
            catch (Exception exc)
            {
                _logger.LogError($"ABHTicket.ABHTicketGastoError:" + exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Passes only the expense id to pABHTicket_ERPGastoCrear; the procedure gets nothing else
        /// from this method.
        /// </summary>
        private void ABHTicketGastoERPCrear(Connection cn, ABHTicketGastoResult abhTicketGastosResult)
        {
            try
            {
                if (cn == null) cn = new Connection(_dbOptions, _dbContext);

                procParams spparams = new procParams();
                spparams.parametros = new List<procParam>();
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketGasto", Valor = abhTicketGastosResult.id });

                cn.EjecutaStore("pABHTicket_ERPGastoCrear", ref spparams);
            }
            catch (Exception exc)
            {
                _logger.LogError($"ABHTicket.ABHTicketGastoERPCrear:" + exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Asks pABHTicket_GenerarDocumento for a file location and name for the expense, then
        /// writes DocumentoB64 there through ApiUtilities.Util.SaveFile.
        /// </summary>
        private void ABHTicketDocumentoERPCrear(Connection cn, ABHTicketGastoResult abhTicketGastosResult, string DocumentoB64)
        {
            try
            {
                if (cn == null) cn = new Connection(_dbOptions, _dbContext);

                procParams spparams = new procParams();
                spparams.parametros = new List<procParam>();
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketGasto", Valor = abhTicketGastosResult.id });
                // PathFichero and Documento are sent as null placeholders. spparams goes by ref,
                // so the values read after the call are whatever EjecutaStore leaves in these
                // entries.
                spparams.parametros.Add(new procParam() { Nombre = "PathFichero", Valor = null });
                spparams.parametros.Add(new procParam() { Nombre = "Documento", Valor = null });

                cn.EjecutaStore("pABHTicket_GenerarDocumento", ref spparams);
                
                // Reads both entries back by name. Valor is converted with ToString, so each must
                // be non-null after the call for these lines to complete.
                string pathFichero = spparams.parametros.FirstOrDefault(param => param.Nombre == "PathFichero").Valor.ToString();
                string documento = spparams.parametros.FirstOrDefault(param => param.Nombre == "Documento").Valor.ToString();

                // If either value is empty, no file is written and the method returns normally, so
                // a missing path or name is not reported as an error.
                if (!string.IsNullOrEmpty(pathFichero) && !string.IsNullOrEmpty(documento)) 
                {
                    ApiUtilities.Util.SaveFile(DocumentoB64, pathFichero, documento);
                }
            }
            catch (Exception exc)
            {
                _logger.LogError($"ABHTicket.ABHTicketDocumentoERPCrear:" + exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Same shape as ABHTicketGastoERPCrear but runs pABHTicket_ERPFacturaCrear; the expense id
        /// is its only input.
        /// </summary>
        private void ABHTicketFacturaERPCrear(Connection cn, ABHTicketGastoResult abhTicketGastosResult)
        {
            try
            {
                if (cn == null) cn = new Connection(_dbOptions, _dbContext);

                procParams spparams = new procParams();
                spparams.parametros = new List<procParam>();
                spparams.parametros.Add(new procParam() { Nombre = "IdTicketGasto", Valor = abhTicketGastosResult.id });

                cn.EjecutaStore("pABHTicket_ERPFacturaCrear", ref spparams);
            }
            catch (Exception exc)
            {
                _logger.LogError($"ABHTicket.ABHTicketFacturaERPCrear:" + exc.ToString());
                throw exc;
            }
        }
    }

    public class ABHTicketSyncParams
    {
        /// <summary>
        /// With [Required], ASP.NET Core model validation rejects a request where fieldId is null
        /// or an empty string.
        /// </summary>
        [Required]
        public string fieldId { get; set; }
    }

    public class ABHTicketGastosParams
    {
        /// <summary>
        /// status must be present in the query string. date_min and date_max are optional and kept
        /// as raw strings, with no date parsing here.
        /// </summary>
        [Required]
        [FromQuery(Name = "status")]
        public string status { get; set; }
        [FromQuery(Name = "date_min")]
        public string date_min { get; set; }
        [FromQuery(Name = "date_max")]
        public string date_max { get; set; }
    }

    /// <summary>
    /// All three values bind from query-string keys of the same name, and all are required.
    /// </summary>
    public class ABHTicketValoresParams
    {
        [Required]
        [FromQuery(Name = "companyId")]
        public string companyId { get; set; }
        [Required]
        [FromQuery(Name = "fieldId")]
        public string fieldId { get; set; }
        [Required]
        [FromQuery(Name = "id")]
        public string id { get; set; }
    }

    /// <summary>
    /// No binding-source attribute is set, so where companyId, label and value come from depends on
    /// how the action declares this parameter.
    /// </summary>
    public class ABHTicketValorParams
    {
        [Required]
        public string companyId { get; set; }
        [Required]
        public string label { get; set; }
        [Required]
        public string value { get; set; }
    }

    public class ABHTicketGastosResult
    {
        /// <summary>
        /// data must be set before a foreach over the wrapper; if it is null, the loop throws a
        /// NullReferenceException on its first step.
        /// </summary>
        public List<ABHTicketGastoResult> data;

        /// <summary>
        /// Lazy iterator: items are yielded one at a time from data. Changing the list during a
        /// loop therefore surfaces as the List enumerator's InvalidOperationException.
        /// </summary>
        public IEnumerator<ABHTicketGastoResult> GetEnumerator()
        {
            foreach (var abhTicketGasto in this.data)
                yield return abhTicketGasto;
        }
    }

    public class ABHTicketGastoResult
    {
        public string _id;
        public int? user_id;
        public int? company_id;
        /// <summary>
        /// Non-nullable enum, so a record without a status keeps the default, Pendiente (0).
        /// </summary>
        public ABHTicket.ABHTicketEstados status_id;
        public string remote_uri;
        public int? type_id;
        public int? category_id;
        public decimal? amount;
        public string rate;
        public string currency;
        public DateTime? date;
        public string cif;
        public string name;
        public string ticket_num;
        public string payment_method;
        public string comments;
        public string report_id;
        public int? cost_center_id;
        /// <summary>
        /// Free-form JSON. ABHTicketGastoActualizar sends it as text and also reads client, project
        /// and facturable from it.
        /// </summary>
        public JObject custom_fields;
        public JArray taxes;
        public string card_id;
        public int? created_by;
        public DateTime? updated_at;
        public DateTime? created_at;
        /// <summary>
        /// This id, not _id, is what each helper taking a result sends as IdTicketGasto.
        /// </summary>
        public string id;
        public int? department_id;
        public decimal? distance;
        public decimal? unit_price;
    }

    public class ABHTicketUsuariosResult
    {
        public List<ABHTicketUsuarioResult> data;

        public IEnumerator<ABHTicketUsuarioResult> GetEnumerator()
        {
            foreach (var abhTicketUsuario in this.data)
                yield return abhTicketUsuario;
        }
    }

    public class ABHTicketUsuarioResult
    {
        /// <summary>
        /// Non-nullable, so an entry with no id in the source data ends up with 0.
        /// </summary>
        public int id;
        public string name;
        public string email;
        public int? id_role;
        public int? status_id;
        public int? company_type_id;
        public int? currency;
        public decimal? distance_unit_price;
        public DateTime? created_at;
        public DateTime? updated_at;
        public DateTime? deleted_at;
        public int? active_company;
        public int? active_department;
        public string language;
        public string custom_id;
        public string custom_id_2;
        public string custom_id_3;
        public string custom_id_4;
        public string custom_id_5;
        public string custom_id_6;
    }

    public class ABHTicketEmpresasResult
    {
        public List<ABHTicketEmpresaResult> data;

        public IEnumerator<ABHTicketEmpresaResult> GetEnumerator()
        {
            foreach (var abhTicketEmpresa in this.data)
                yield return abhTicketEmpresa;
        }
    }

    public class ABHTicketEmpresaResult
    {
        public int id;
        public string name;
        public string cif;
        public string fiscal_address;
        public string postal_code;
        public string city;
        public string logo_path;
        public string contact_number;
        public string contact_email;
        public string license_id;
        public int? max_users;
        public int? type_id;
        public DateTime? created_at;
        public DateTime? updated_at;
        public DateTime? deleted_at;
        public int? workflow_id;
        public int? advance_payment_workflow_id;
        public int? travel_workflow_id;
        public string language;
        public string pdf_logo;
        public string date_filter_code;
        public decimal? sales;
        public int? employee_number;
        public int? company_size;
        /// <summary>
        /// verify_image_token is a plain bool and becomes false when the source omits it, while the
        /// nullable fields around it become null.
        /// </summary>
        public bool verify_image_token;
        public string country_id;
        public string currency;
        public string distance_unit;
        public string okt_card_provider_bussiness_token;
        public int? group_id;
        public string custom_id;
        public string custom_id_2;
        public string custom_id_3;
        public string custom_id_4;
        public string custom_id_5;
        public string custom_id_6;
    }

    public class ABHTicketCategoriasResult
    {
        public List<ABHTicketCategoriaResult> data;

        public IEnumerator<ABHTicketCategoriaResult> GetEnumerator()
        {
            foreach (var abhTicketCategorias in this.data)
                yield return abhTicketCategorias;
        }
    }

    public class ABHTicketCategoriaResult
    {
        public int id;
        public string name;
        public int? company_id;
        public DateTime? created_at;
        public DateTime? updated_at;
        public DateTime? deleted_at;
        public int? parent;
        public int? iva;
        public int? business_category_id;
        /// <summary>
        /// liquidable is a plain bool, so a missing value reads as false rather than unknown.
        /// </summary>
        public bool liquidable;
        public string custom_id;
    }

    public class ABHTicketFormasPagoResult
    {
        public List<ABHTicketFormaPagoResult> data;

        public IEnumerator<ABHTicketFormaPagoResult> GetEnumerator()
        {
            foreach (var abhTicketFormaPago in this.data)
                yield return abhTicketFormaPago;
        }
    }

    public class ABHTicketFormaPagoResult
    {
        public int id;
        public string name;
        public int? company_id;
        public DateTime? created_at;
        public DateTime? updated_at;
        public DateTime? deleted_at;
    }

    public class ABHTicketCentrosCosteResult
    {
        public List<ABHTicketCentroCosteResult> data;

        public IEnumerator<ABHTicketCentroCosteResult> GetEnumerator()
        {
            foreach (var abhTicketCentroCoste in this.data)
                yield return abhTicketCentroCoste;
        }
    }

    public class ABHTicketCentroCosteResult
    {
        public int id;
        public string code;
        public string name;
        public int? company_id;
        /// <summary>
        /// active and global become false when absent, unlike the nullable fields, which become
        /// null.
        /// </summary>
        public bool active;
        public bool global;
        public DateTime? created_at;
        public DateTime? updated_at;
        public DateTime? deleted_at;
    }

    public class ABHTicketValoresResult
    {
        public List<ABHTicketValorResult> data;

        public IEnumerator<ABHTicketValorResult> GetEnumerator()
        {
            foreach (var abhTicketValor in this.data)
                yield return abhTicketValor;
        }
    }

    public class ABHTicketValorResult
    {
        /// <summary>
        /// id is nullable while company_id is not. An entry without an id stays null, and one
        /// without a company gets 0.
        /// </summary>
        public int? id;
        public int company_id;
        public string field;
        public string label;
        public string value;
        public bool active;
        public bool global;
    }
}
