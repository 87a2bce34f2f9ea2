/*
 * Looks up an image folder path in the database at startup, using the connection settings already
 * loaded into configuration, and publishes a subfolder of it under the key pathImagenesPublica.
 * The folder is checked and the subfolder created when missing. The key is written only if every
 * step succeeds; any failure is written to standard error and swallowed, so startup goes on
 * without the key.
 */
using ApiObjects;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;

public static class InitstartAppProvider
{
    public static void addinicialicedata(IConfigurationRoot Configuration)
    {
        string pathImagenes;
        Connection instanceDatabase = null;

        DatabaseOptions _databaseOptions = new DatabaseOptions();
        try
        {
            _databaseOptions.Server = Configuration["Data:Server"];
            _databaseOptions.Database = Configuration["Data:Database"];
            // Configuration keys are case-insensitive, so these read the entries that the
            // decrypting providers replaced under Data:user and Data:password.
            _databaseOptions.User = Configuration["Data:User"];
            _databaseOptions.Password = Configuration["Data:Password"];

            instanceDatabase = new Connection(_databaseOptions);

            DataSet dataSetParametro = instanceDatabase.GetDataSet(@";SELECT P.Valor AS PathImagenes 
                                                                 FROM  dbo.funTblValorParametro('PATHIMAGENES') AS P"
            , CommandType.Text, null, null, null);

            // An empty result, with no table or no row, is treated as a missing parameter.
            if (dataSetParametro.Tables.Count == 0 || dataSetParametro.Tables[0].Rows.Count == 0)
            {
                throw new Exception("Parámetro no encontrado.");
            }

            DataRow rowParametro = dataSetParametro.Tables[0].Rows[0];
            pathImagenes = rowParametro["PathImagenes"].ToString();

            // The work runs on the thread pool but is waited on at once. GetResult rethrows any
            // exception from inside, so it reaches the catch below.
            Task.Run(() =>
            {
                if (string.IsNullOrEmpty(pathImagenes))
                {
                    throw new Exception("Parámetro PATHIMAGENES no establecido.");
                }
                else if (!Directory.Exists(pathImagenes))
                {
                    throw new Exception("No se puede acceder al fichero o fichero no existe.");
                }
                else
                {
                    pathImagenes = Path.Combine(pathImagenes, "API-publica");
                    if (!Directory.Exists(pathImagenes))
                    {
                        Directory.CreateDirectory(pathImagenes);
                    }
                    Configuration["pathImagenesPublica"] = pathImagenes;
                }
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error estableciendo la ruta pública de imágenes: " + ex.Message);
        }
    }
}
