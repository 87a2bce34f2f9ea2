/*
 * Builds OpenAPI path entries from a help DataSet returned by the stored procedure
 * "RenraviaAPI_Help", and removes paths listed in that same DataSet. Every public method first
 * calls GetApiHelp, which keeps the DataSet in Help. AddExecProcess forces a reload, while the
 * other methods reuse whatever is already cached, so calling AddExecProcess first gives the rest
 * fresh data. Tables 0 and 1 describe processes and their parameters, table 2 list objects, table
 * 3 object actions, and table 5 the routes to hide. DelControllers only removes paths that exist
 * when it runs, so it belongs after the Add methods.
 */
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using System.Data;

namespace ApiObjects
{
    /// <summary>
    /// Gestión de ayuda del api.
    /// </summary>
    public class ApiSwagger
    {
        /// <summary>
        /// Ayuda del api.
        /// </summary>
        private DataSet? Help { get; set; }

        /// <summary>
        /// Database options handed to each Connection built when the help data is loaded.
        /// </summary>
        private readonly IOptions<DatabaseOptions> _dbOptions;

        /// <summary>
        /// Only stores the options; nothing is queried until the first Add or Del call reaches
        /// GetApiHelp.
        /// </summary>
        public ApiSwagger(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Añade documentación de procesos.
        /// </summary>
        public void AddExecProcess(ref OpenApiDocument swgDoc)
        {
            // Any failure, including a missing table or column, is rethrown as a plain Exception
            // carrying only the prefixed message, so the original exception type is not kept.
            try
            {
                // refresh true re-runs the stored procedure on every call, even when Help is
                // already loaded.
                GetApiHelp(true);
                // Only checks that at least one table came back; Tables[1] is read further down,
                // so a DataSet with fewer tables throws and surfaces through the catch below.
                if (Help != null && Help.Tables.Count > 0)
                {
                    //Objetos del Api.
                    for (int i = 0; i < Help.Tables[0].Rows.Count; i++)
                    {
                        // Each row of table 0 is one process and must carry ProcName, Description,
                        // Summary and Tags columns; ProcName is cast to string, so a DBNull there
                        // throws.
                        DataRow r = Help.Tables[0].Rows[i];

                        //Valores por fila.
                        string procName = (string)r["ProcName"];
                        // ToString on a DBNull column yields an empty string, so a missing
                        // description becomes "" rather than null.
                        string? description = r["Description"].ToString();

                        OpenApiPathItem pathItem = new OpenApiPathItem();
                        // The operation id is the process name plus a fixed suffix, e.g. process
                        // "X" gives "XByExecPut".
                        OpenApiOperation operation = new()
                        {
                            Summary = r["Summary"].ToString(),
                            Description = description,
                            OperationId = procName + "ByExecPut",
                        };

                        // The same three fixed responses are attached to every generated process
                        // operation.
                        operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
                        operation.Responses.Add("403", new OpenApiResponse { Description = "Forbidden" });
                        operation.Responses.Add("200", new OpenApiResponse { Description = "Json Object" });

                        //Pestanas.
                        if (!string.IsNullOrEmpty(r["Tags"].ToString()))
                        {
                            // Tags are split on commas without trimming, so "A, B" yields the tags
                            // "A" and " B".
                            List<string> tagList = ((string)r["Tags"]).Split(',').ToList();
                            if (tagList.Count > 0)
                            {
                                foreach (string v in tagList)
                                {
                                    // Each tag name doubles as its own description.
                                    operation.Tags.Add(new OpenApiTag()
                                    {
                                        Name = v,
                                        Description = v
                                    });
                                }
                            }
                        }

                        //Parámetro de entrada.
                        operation.Parameters.Add(new OpenApiParameter()
                        {
                            Name = "Name",
                            In = ParameterLocation.Path,
                            Description = "Process Name",
                            Required = true,
                            AllowEmptyValue = false,
                            Schema = new OpenApiSchema
                            {
                                Nullable = false,
                                Type = "string",
                                Default = new OpenApiString(procName),
                                ReadOnly = true
                            }
                        });

                        // Process operations are always exposed as PUT.
                        pathItem.AddOperation(OperationType.Put, operation);
                        // Paths.Add throws on a key that already exists, so two rows with the same
                        // ProcName abort generation through the catch.
                        swgDoc.Paths.Add("/api/Process/" + procName, pathItem);

                        // Picks the rows of table 1 whose ProcName equals this process; each
                        // matching row becomes one property of the request body schema.
                        DataRow[] rule = Help.Tables[1].Select("ProcName = '" + procName + "'");
                        OpenApiSchema oas = new OpenApiSchema()
                        {
                            Description = procName,
                            Type = "object"
                        };
                        // With no matching parameter rows the body schema stays an object with no
                        // properties.
                        for (int j = 0; j < rule.Length; j++)
                        {
                            DataRow dr = rule[j];
                            // Properties are keyed by ParamName, so a repeated ParamName for the
                            // same process throws on Add. The example is always a string, whatever
                            // the Type column says.
                            oas.Properties.Add((string)dr["ParamName"], new OpenApiSchema()
                            {
                                Type = dr["Type"].ToString(),
                                Description = dr["Description"].ToString(),
                                Example = new OpenApiString(dr["Example"].ToString())
                            });
                        }

                        // The body is attached after the path was added; this still shows up in
                        // the document because pathItem holds the same operation object.
                        operation.RequestBody = new();
                        // The body is declared only as application/json, with an encoding entry
                        // under the same key and the schema built above.
                        operation.RequestBody.Content.Add("application/json", new OpenApiMediaType
                        {
                            Encoding = new Dictionary<string, OpenApiEncoding>
                            {
                                {"application/json", new OpenApiEncoding {
                                    ContentType = "application/json"
                                } }

                            },
                            Schema = oas
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The message becomes, for instance, "Error generando ayuda de procesos: Error
                // recovering data: …" when the load itself failed.
                throw new Exception("Error generando ayuda de procesos: " + ex.Message);
            }
        }

        /// <summary>
        /// Añade ayuda de list.
        /// </summary>
        public void AddListMethod(ref OpenApiDocument swgDoc)
        {
            // Failures are wrapped the same way as in AddExecProcess, with a list-specific prefix.
            try
            {
                // No refresh, so a DataSet already cached by an earlier call is reused as is.
                GetApiHelp();
                if (Help != null && Help.Tables.Count > 0)
                {
                    //Objetos del Api.
                    for (int i = 0; i < Help.Tables[2].Rows.Count; i++)
                    {
                        // Each row of table 2 is one list object and needs ObjectName,
                        // Description, Summary, Tags, SelectExample, WhereExample and
                        // FilterRequired.
                        DataRow r = Help.Tables[2].Rows[i];

                        //Valores por fila.
                        string objectName = (string)r["ObjectName"];
                        string? description = r["Description"].ToString();

                        OpenApiPathItem pathItem = new OpenApiPathItem();
                        // For example, object "X" gets the operation id "XByListPost".
                        OpenApiOperation operation = new()
                        {
                            Summary = r["Summary"].ToString(),
                            Description = description,
                            OperationId = objectName + "ByListPost",
                        };

                        operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
                        operation.Responses.Add("403", new OpenApiResponse { Description = "Forbidden" });
                        operation.Responses.Add("200", new OpenApiResponse { Description = "Json Object" });

                        //Pestanas.
                        if (!string.IsNullOrEmpty(r["Tags"].ToString()))
                        {
                            // Same comma split as for processes, untrimmed.
                            List<string> tagList = ((string)r["Tags"]).Split(',').ToList();
                            if (tagList.Count > 0)
                            {
                                foreach (string v in tagList)
                                {
                                    operation.Tags.Add(new OpenApiTag()
                                    {
                                        Name = v,
                                        Description = v
                                    });
                                }
                            }
                        }

                        //Parámetro de entrada.
                        operation.Parameters.Add(new OpenApiParameter()
                        {
                            Name = "Name",
                            In = ParameterLocation.Path,
                            Description = "Object Name (View or Table)",
                            Required = true,
                            AllowEmptyValue = false,
                            Schema = new OpenApiSchema
                            {
                                Nullable = false,
                                Type = "string",
                                Default = new OpenApiString(objectName),
                                ReadOnly = true
                            }
                        });

                        // List operations are always POST, under "/api/List/" plus the object
                        // name.
                        pathItem.AddOperation(OperationType.Post, operation);
                        // A duplicate ObjectName in table 2 makes Add throw and ends the whole
                        // list generation.
                        swgDoc.Paths.Add("/api/List/" + objectName, pathItem);

                        // The list body schema always has exactly two string properties, select
                        // and where, whose examples come from the row.
                        OpenApiSchema oas = new OpenApiSchema()
                        {
                            Description = objectName,
                            Type = "object"
                        };

                        oas.Properties.Add("select", new OpenApiSchema()
                        {
                            Type = "string",
                            Description = "Optional comma separated string with allowed object columns",
                            Example = new OpenApiString(r["SelectExample"].ToString())
                        });
                        oas.Properties.Add("where", new OpenApiSchema()
                        {
                            Type = "string",
                            Description = "Where clause to filter the collection",
                            Example = new OpenApiString(r["WhereExample"].ToString())
                        });

                        // FilterRequired is cast straight to bool, so a DBNull value throws; when
                        // true, "where" is marked as required in the schema.
                        if ((bool)r["FilterRequired"])
                            oas.Required = new HashSet<string> { "where" };


                        // The body is attached after registration, which works for the same reason
                        // as in AddExecProcess.
                        operation.RequestBody = new();
                        operation.RequestBody.Content.Add("application/json", new OpenApiMediaType
                        {
                            Encoding = new Dictionary<string, OpenApiEncoding>
                            {
                                {"application/json", new OpenApiEncoding {
                                    ContentType = "application/json"
                                } }

                            },
                            Schema = oas
                        });

                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps failures with a prefix naming views and tables.
                throw new Exception("Error generando ayuda de vistas y tablas: " + ex.Message);
            }
        }

        /// <summary>
        /// Añade ayuda de object.
        /// </summary>
        public void AddObjectProcess(ref OpenApiDocument swgDoc)
        {
            // Failures are wrapped with an object-specific prefix, as in the other methods.
            try
            {
                // Uses the cached DataSet without forcing a reload.
                GetApiHelp();
                if (Help != null && Help.Tables.Count > 0)
                {
                    //Objetos del Api.
                    string sObject = string.Empty;
                    // Table 3 holds one row per object and action. sObject remembers the last
                    // object built, so consecutive rows of the same object are skipped after the
                    // first.
                    for (int i = 0; i < Help.Tables[3].Rows.Count; i++)
                    {
                        // Summary, Description and Tags are read from this first row of the
                        // object, not from each action row, so all of an object's actions share
                        // them.
                        DataRow r = Help.Tables[3].Rows[i];

                        //Valores por fila.
                        if (sObject != (string)r["ObjectName"])
                        {
                            sObject = (string)r["ObjectName"];

                            // Gathers every action row of this object at once. For example, rows
                            // X-POST, X-PUT, Y-POST build X with POST and PUT on the first row,
                            // skip the second, then build Y.
                            DataRow[] acciones = Help.Tables[3].Select($"ObjectName = '{sObject}'");

                            OpenApiPathItem pathItem = new OpenApiPathItem();
                            for (int j = 0; j < acciones.Length; j++)
                            {
                                DataRow da = acciones[j];

                                string sAction = (string)da["Action"];
                                // IdTipo is cast directly to int, so the column must be an integer
                                // type and not null.
                                int idTipo = (int)da["IdTipo"];
                                // Operation ids combine the object and action, e.g. object "X"
                                // with action "PUT" gives "XByObjectPUT".
                                OpenApiOperation operation = new()
                                {
                                    Summary = r["Summary"].ToString(),
                                    Description = r["Description"].ToString(),
                                    OperationId = $"{sObject}ByObject{sAction}"
                                };

                                operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
                                operation.Responses.Add("403", new OpenApiResponse { Description = "Forbidden" });
                                operation.Responses.Add("200", new OpenApiResponse { Description = "Json Object" });

                                //Pestanas.
                                if (!string.IsNullOrEmpty(r["Tags"].ToString()))
                                {
                                    // Comma split without trimming, as in the other methods.
                                    List<string> tagList = ((string)r["Tags"]).Split(',').ToList();
                                    if (tagList.Count > 0)
                                    {
                                        foreach (string v in tagList)
                                        {
                                            operation.Tags.Add(new OpenApiTag()
                                            {
                                                Name = v,
                                                Description = v
                                            });
                                        }
                                    }
                                }

                                //Parámetro de entrada.
                                operation.Parameters.Add(new OpenApiParameter()
                                {
                                    Name = "Name",
                                    In = ParameterLocation.Path,
                                    Description = "Object Name",
                                    Required = true,
                                    AllowEmptyValue = false,
                                    Schema = new OpenApiSchema
                                    {
                                        Nullable = false,
                                        Type = "string",
                                        Default = new OpenApiString(sObject),
                                        ReadOnly = true
                                    }
                                });

                                // Only the exact upper-case values POST, PUT and DELETE are
                                // recognised. Any other action builds an operation that is never
                                // added, although the path is still written.
                                switch (sAction)
                                {
                                    case "POST":
                                        // AddOperation on a verb that is already present replaces
                                        // it, so two rows with the same action leave only the
                                        // last.
                                        pathItem.AddOperation(OperationType.Post, operation);
                                        break;
                                    case "PUT":
                                        pathItem.AddOperation(OperationType.Put, operation);
                                        break;
                                    case "DELETE":
                                        pathItem.AddOperation(OperationType.Delete, operation);
                                        break;
                                }
                                // The indexer creates or replaces the entry instead of throwing,
                                // so writing the path on every action, and on a rebuilt object, is
                                // harmless.
                                swgDoc.Paths["/api/Object/" + sObject] = pathItem;

                                // Every action gets its own body schema with the same three
                                // properties; only the IdTipo example differs between actions.
                                OpenApiSchema oas = new OpenApiSchema()
                                {
                                    Description = sObject,
                                    Type = "object"
                                };

                                oas.Properties.Add("CodigoExterno", new OpenApiSchema()
                                {
                                    Type = "string",
                                    Description = "Código de origen para trazar la operación y realizar consultas futuras.",
                                    Example = new OpenApiString("MS11123")
                                });
                                oas.Properties.Add("IdAplicacionOrigen", new OpenApiSchema()
                                {
                                    Type = "string",
                                    Description = "Identificador de la aplicación origen que lanza la operación.",
                                    Example = new OpenApiString("1")
                                });
                                // IdTipo is declared as an integer, but its example is given as a
                                // string holding the number, e.g. "5".
                                oas.Properties.Add("IdTipo", new OpenApiSchema()
                                {
                                    Type = "integer",
                                    Description = "Tipo de mensaje.",
                                    Example = new OpenApiString(idTipo.ToString())
                                });

                                // Each action's operation gets its own request body.
                                operation.RequestBody = new();
                                operation.RequestBody.Content.Add("application/json", new OpenApiMediaType
                                {
                                    Encoding = new Dictionary<string, OpenApiEncoding>
                                    {
                                        {"application/json", new OpenApiEncoding {
                                            ContentType = "application/json"
                                        } }

                                    },
                                    Schema = oas
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps failures with an object-specific prefix.
                throw new Exception("Error generando ayuda de objetos: " + ex.Message);
            }
        }

        /// <summary>
        /// Elimina routas.
        /// </summary>
        public void DelControllers(ref OpenApiDocument swgDoc)
        {
            // Failures are wrapped with a prefix about hiding nodes.
            try
            {
                // Uses the cached DataSet; table 5 must exist or the access throws into the catch.
                GetApiHelp();
                if (Help != null && Help.Tables.Count > 0)
                {
                    //Esconder rutas.
                    for (int i = 0; i < Help.Tables[5].Rows.Count; i++)
                    {
                        // Each row of table 5 names a route fragment in the Ruta column; a DBNull
                        // there fails the string cast.
                        DataRow r = Help.Tables[5].Rows[i];

                        //Valores por fila.
                        string ruta = (string)r["Ruta"];

                        // Skipping empty values matters: every path contains the empty string, so
                        // an empty Ruta would remove the whole document.
                        if (!string.IsNullOrEmpty(ruta))
                        {
                            // The match is a substring match, not an exact one. For example,
                            // "/api/List" removes every "/api/List/..." path. The matches are
                            // copied to an array first, so removing entries does not alter the
                            // collection being enumerated.
                            var oRoute = swgDoc.Paths.ToArray().Where(p => p.Key.Contains(ruta)).ToArray();
                            foreach (KeyValuePair<string, OpenApiPathItem> p in oRoute)
                            {
                                //Eliminar la ruta.
                                swgDoc.Paths.Remove(p.Key);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Wraps failures with a prefix about hiding nodes.
                throw new Exception(string.Format("Error ocultando nodos: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Recupera la ayuda del api.
        /// </summary>
        private void GetApiHelp(bool refresh = false)
        {
            // Load failures get their own prefix here and are wrapped a second time by the calling
            // method.
            try
            {
                // The non-short-circuit | evaluates both plain fields and gives the same result as
                // ||. The query runs when nothing is cached or a reload is requested.
                if (Help == null | refresh)
                {
                    Connection RenraviaAPI_Swagger = new Connection("swagger", _dbOptions);
                    // The procedure is called with three null arguments. If it returns null, Help
                    // stays null, the callers skip generation, and the next call tries the query
                    // again.
                    Help = RenraviaAPI_Swagger.GetDataSet("RenraviaAPI_Help", CommandType.StoredProcedure, null, null, null);
                    RenraviaAPI_Swagger = null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error recovering data: " + ex.Message);
            }
        }
    }
}
