using Microsoft.Extensions.Options;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;

namespace ApiObjects
{
    /// <summary>
    /// Parámetros para validaciones de licencias
    /// </summary>
    public class LicenciaParams
    {
        /// <summary>
        /// Nombre de usuario
        /// </summary>
        [Required]
        public string username;
        /// <summary>
        /// Id de Aplicación
        /// </summary>
        [Required]
        public string ApplicationId;
        /// <summary>
        /// Indica si se necesita validar las licencias del usuario o solo la aplicación
        /// </summary>
        public bool? ValidaUsuario;
    }

    /// <summary>
    /// Checks the database licence on construction, so creating an instance throws unless the
    /// licence is licensed, valid and, except for AhoraInicio, holds the module named by NombreAPI.
    /// The evaluation fallback in CheckLicencia is the exception to the module rule.
    /// </summary>
    public class Licencia
    {
        #region .: Enumerados :.
        private enum eTipoLicencia
        {
            eLicTypeConfiguration = 1, // Licencia de solo configuración
            eLicTypeEvaluation = 2, // Licencia de evaluación
            eLicTypeProduction = 3, // Licencia completa
        }
        #endregion
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly ILicenseStatus _ls;

        private string IdAplic; 
        private string NombreAPI;
        private JsonElement? Module;
        private int IdTipoLicencia;

        #region .: Construcción introducción de variables de clase :.
        /// <summary>
        /// Constructora
        /// </summary>
        public Licencia(string IdAplicacion)
        {
            try
            {
                _dbOptions = RenraviaServiceLocator.Current.GetService<IOptions<DatabaseOptions>>();
                _ls = RenraviaServiceLocator.Current.GetService<ILicenseStatus>();
                string ErrorMessage;
                // TypeId is read before CheckLicencia, whose evaluation fallback depends on it. A
                // null value becomes 0, which matches no licence type.
                IdTipoLicencia = Convert.ToInt32(_ls.GetValue("TypeId", out ErrorMessage));

                // IdAplic must be set before GetNombreAPI, which queries by it, and NombreAPI
                // before CheckLicencia, which searches the module list by it.
                IdAplic = IdAplicacion;
                GetNombreAPI(); // Buscamos en la tabla Ahora_Aplicaciones el nombre de la API
                CheckLicencia();
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying only the message, so the
                // InvalidOperationException from CheckLicencia cannot be caught by its type.
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region .: Métodos de obtención de interfaz para autenticación en servicios de acceso a Datos :.

        /// <summary>
        /// Valida que el usuario pertenezca a la aplicación y disponga de licencia
        /// </summary>
        /// <param name="Usuario"></param>
        public void CheckUsuario(string Usuario)
        {
            Connection Conexion = null;

            try
            {
                if (string.IsNullOrEmpty(Usuario) || string.IsNullOrEmpty(IdAplic))
                {
                    throw new Exception("No se han recibido los datos de validación.");
                }
                Conexion = new Connection(_dbOptions);
                // Quotes are doubled so the values stay inside the SQL literals. Only whether a
                // row exists matters, hence TOP 1.
                var IdEmpleado = Conexion.GetValue(String.Format(@"SELECT TOP 1 EDL.IdEmpleado 
                                                                    FROM Empleados_Datos_Licencias EDL
                                                                        INNER JOIN Empleados_Datos ED ON ED.IdEmpleado = EDl.IdEmpleado 
                                                                    WHERE EDL.IdAplic = '{0}' AND ED.[Login] = '{1}'", IdAplic.Replace("'", "''"), Usuario.Replace("'", "''")));

                if (IdEmpleado == null)
                {
                    throw new Exception("Usuario sin acceso a la aplicación. Regularice la licencia.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Conexion = null;
            }
        }

        /// <summary>
        /// Valida que el número de empleados configurados para la aplicación no sea superior al número licenciado
        /// </summary>
        public void CheckUsuariosAplicacion()
        {
            Connection Conexion = null;
            int NumUsers = 0;

            try
            {
                if (string.IsNullOrEmpty(IdAplic))
                {
                    throw new Exception("No hay aplicación definida.");
                }
                if (string.IsNullOrEmpty(NombreAPI))
                {
                    throw new Exception("No hay clave de API asociada a la aplicación.");
                }
                Conexion = new Connection(_dbOptions);
                // Only rows whose IdEmpleado is not 0 are counted against the licensed number.
                var NumUsuariosAplicacion = (int?)Conexion.GetValue(string.Format(@"SELECT COUNT(*) As UsuarioAplicacion 
                                                                                 FROM Empleados_Datos_Licencias 
                                                                                 WHERE IdAplic = '{0}' AND IdEmpleado <> 0", IdAplic.Replace("'", "''")));

                // Abrimos la licencia y buscamos el nº de usuarios que soporta la aplicación
                string ErrorMessage;
                // AhoraInicio takes its limit from the top-level "users" value. Any other
                // application reads "Users" from Module, which CheckLicencia or CheckModulo must
                // have assigned.
                if (IdAplic == "AhoraInicio")
                {
                    NumUsers = (int)_ls.GetValue("users", out ErrorMessage);
                }
                else
                {
                    if (Module.Value.ValueKind == JsonValueKind.Undefined)
                    {
                        throw new Exception(string.Format("La licencia no contiene el módulo {0}", NombreAPI));
                    }
                    NumUsers = Module.GetValueOrDefault().GetProperty("Users").GetInt32();
                }
                // Comparamos
                if ((NumUsuariosAplicacion > NumUsers) && NumUsuariosAplicacion != null)
                {
                    throw new Exception("El número de usuarios configurados para la aplicación supera al número de usuarios licenciados.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Conexion = null;
            }
        }

        /// <summary>
        /// Valida que la licencia contenga el módulo que está accediendo a ella. Por ejemplo: ahCompPublicarCompra en opción Publicar compra.
        /// </summary>
        public void CheckModulo(string IdAplicacion)
        {
            try
            {
                // Para licencias de evaluación no se necesita comprobación 
                if (IdTipoLicencia == (int)eTipoLicencia.eLicTypeEvaluation)
                {
                    return;
                }
                // Abrimos la licencia y comprobamos que existe el módulo para el producto
                string ErrorMessage;
                var LicenseStatus = _ls.GetValue("Modules", out ErrorMessage);
                if (LicenseStatus == null)
                {
                    throw new Exception(string.Format("La licencia no contiene ningún módulo. Regularice la licencia para poder utilizar el módulo {0}", IdAplicacion));
                }

                // Buscamos el módulo en la licencia
                Module = ((JsonElement)LicenseStatus).EnumerateArray().Where(m => m.GetProperty("Module").ToString().ToUpper() == IdAplicacion.ToUpper()).FirstOrDefault();
                if (Module.Value.ValueKind == JsonValueKind.Undefined)
                {
                    throw new Exception(string.Format("La licencia no contiene el módulo {0}. Regularice la licencia.", IdAplicacion));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        private void GetNombreAPI()
        {
            Connection Conexion = null;
            try
            {
                Conexion = new Connection(_dbOptions);
                // With no active row, NombreAPI becomes empty rather than null.
                NombreAPI = Conexion.GetValue(String.Format("SELECT NombreAPI FROM Ahora_Aplicaciones WHERE Activo = 1 AND IdAplic = '{0}'", IdAplic?.Replace("'", "''")))?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Conexion = null;
            }
        }

        private void CheckLicencia()
        {
            string ErrorMessage = null;

            try
            {
                // IsLicensed is checked before IsValid, and both values must be present because
                // the casts throw on null.
                bool IsValid = (bool)_ls.GetValue("IsLicensed", out ErrorMessage);
                if (IsValid== false)
                {
                    throw new InvalidOperationException(String.Format("Base de datos no licenciada {0}", ErrorMessage));
                }

                IsValid = (bool)_ls.GetValue("IsValid", out ErrorMessage);
                if (IsValid == false)
                {
                    throw new InvalidOperationException(String.Format("Datos de licencia incorrectos {0}", ErrorMessage));
                }

                // Para el acceso general de APIs de Ahora Inicio no tienen porque tener el módulo
                if (IdAplic == "AhoraInicio")
                {
                    return;
                }

                // Buscamos en la licencia el módulo necesario para poder continuar
                var LicenseStatus = _ls.GetValue("Modules", out ErrorMessage);
                if (LicenseStatus != null)
                {
                    Module = ((JsonElement)LicenseStatus).EnumerateArray().Where(m => m.GetProperty("Module").ToString().ToUpper() == NombreAPI.ToUpper()).FirstOrDefault();
                    if (Module.Value.ValueKind == JsonValueKind.Undefined)
                    {
                        // Las licencias de evaluación se otorgan con acceso a AhoraInicio pero sin otros productos.
                        if (IdTipoLicencia != (int)eTipoLicencia.eLicTypeEvaluation)
                        {
                            throw new Exception(string.Format("La licencia no contiene el módulo {0}", (string.IsNullOrEmpty(NombreAPI)) ? "introducido" : NombreAPI));
                        }
                        // Las licencias de evaluación tienen el módulo AhoraInicio pero comprobamos que esté en su propio módulo
                        IdAplic = "AhoraInicio";
                        NombreAPI = "ERP";
                    }
                }
                else
                {
                    // Las licencias de evaluación se otorgan con acceso a AhoraInicio pero sin otros productos.
                    if (IdTipoLicencia != (int)eTipoLicencia.eLicTypeEvaluation && !string.IsNullOrEmpty(NombreAPI))
                    {
                        throw new Exception(string.Format("La licencia no contiene el módulo {0}", (string.IsNullOrEmpty(NombreAPI)) ? "introducido" : NombreAPI));
                    }
                    // Las licencias de evaluación tienen el módulo AhoraInicio pero comprobamos que esté en su propio módulo
                    if (IdTipoLicencia == (int)eTipoLicencia.eLicTypeEvaluation)
                    {
                        IdAplic = "AhoraInicio";
                        NombreAPI = "ERP";
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
