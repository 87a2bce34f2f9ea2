/*
 * Exchanges one application's stored OAuth client-credentials settings for an access token.
 * GetToken is the only public entry point. It loads that application's single ABH_Integraciones
 * row through getABHParams, posts those credentials to the login endpoint through getToken, and
 * then copies the tenant and environment endpoint onto the token. Each layer catches any exception
 * and throws a new one whose message starts with its own method name. A failure therefore reaches
 * the caller as one message with nested prefixes, and the original exception type and stack trace
 * are lost.
 */
using ApiObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AuthenticationHeaderValue = System.Net.Http.Headers.AuthenticationHeaderValue;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace CalneRel.Services
{
	public class ABHService
	{
		private readonly IOptions<DatabaseOptions> _dbOptions;
		private readonly IConfiguration _iconfiguration;
		private readonly ILogger<ABHService> _logger;
		private readonly IHttpContextAccessor _httpContextAccessor;

		public ABHService(IConfiguration iconfiguration,
				IOptions<DatabaseOptions> dbOptions,
				ILogger<ABHService> logger,
				IHttpContextAccessor httpContextAccessor)
		{
			_dbOptions = dbOptions;
			_iconfiguration = iconfiguration;
			_logger = logger;
			_httpContextAccessor = httpContextAccessor;
		}

		/// <summary>
		/// The returned token's TenantId and EndPointEntorno are overwritten from configuration, so
		/// callers can build later requests from the token alone.
		/// </summary>
		public ABHToken GetToken(String IdAplicacion)
		{
			try
			{
				ABHParams abhParams = getABHParams(IdAplicacion);

				ABHToken abhToken = getToken(abhParams.EndPointLogin, abhParams.TenantId, abhParams.ClientId, abhParams.ClienteSecret, abhParams.Scope);
				abhToken.TenantId = abhParams.TenantId;
				abhToken.EndPointEntorno = abhParams.EndPointEntorno;

				return abhToken;
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("ABH GetToken: {0}", ex.Message));
			}
		}

		private ABHParams getABHParams(String IdAplicacion)
		{
			try
			{
				Connection cn = new Connection(_dbOptions);

				// A null id is treated as an empty string. Each single quote is doubled so it
				// stays inside the SQL literal, so O'Brien becomes 'O''Brien'.
				String idAplicacionSql = (IdAplicacion ?? "").Replace("'", "''");
				DataSet ds = cn.GetDataSet("SELECT * FROM ABH_Integraciones WHERE IdAplicacion = '" + idAplicacionSql + "'", CommandType.Text, null, null, null);
				// Exactly one row must match: no row and more than one row are both errors, so a
				// duplicated application id is never silently resolved to either row.
				if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
				{
					throw new Exception(String.Format("Aplicación {0} no encontrada en la configuración ABH.", IdAplicacion));
				}
				if (ds.Tables[0].Rows.Count > 1)
				{
					throw new Exception(String.Format("Aplicación {0} encontrada más de una vez en la configuración ABH.", IdAplicacion));
				}

				DataRow dr = ds.Tables[0].Rows[0];

				// The ClientSecret column fills the ClienteSecret field. ToString turns DBNull
				// columns into empty strings rather than nulls.
				return new ABHParams()
				{
					IdAplicacion = dr["IdAplicacion"].ToString(),
					ClientId = dr["ClientId"].ToString(),
					ClienteSecret = dr["ClientSecret"].ToString(),
					Scope = dr["Scope"].ToString(),
					TenantId = dr["TenantId"].ToString(),
					EndPointEntorno = dr["EndPointEntorno"].ToString(),
					EndPointLogin = dr["EndPointLogin"].ToString()
				};
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("ABHService.getABHParams: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Posts grant_type=client_credentials and the scope as a form body to
		/// baseUrl/tenant/oauth2/token, with clientId:clientSecret Base64-encoded in a Basic
		/// header. It blocks until the response arrives.
		/// </summary>
		private ABHToken getToken(String baseUrl, String tenant, String clientId, String clientSecret, String scope)
		{
			ABHToken token = null;
			try
			{
				using (var httpClientHandler = new HttpClientHandler())
				{
					httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
					// The server certificate is accepted only when the platform reports no SSL
					// policy errors.
					httpClientHandler.ServerCertificateCustomValidationCallback =
							(httpRequestMessage, cert, cetChain, policyErrors) => { return policyErrors == System.Net.Security.SslPolicyErrors.None; };

					using (var httpClient = new HttpClient(httpClientHandler))
					{
						httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", ApiUtilities.Util.Base64Encode(clientId + ":" + clientSecret));

						var requestBody = new Dictionary<String, String>
						{
							{ "grant_type", "client_credentials" },
							{ "scope", scope },
						};

						using (var encodedContent = new FormUrlEncodedContent(requestBody))
						{
							using (Task<HttpResponseMessage> responseTask = httpClient.PostAsync(baseUrl + "/" + tenant + "/oauth2/token", encodedContent))
							{
								// Blocking here means network failures surface as an
								// AggregateException, which the first catch below unwraps.
								Task.WaitAll(responseTask);

								var response = responseTask.Result;
								try
								{
									// A non-success status throws HttpRequestException, and the
									// handler below parses the error body in the same way as a
									// success body. Either way, a null deserialization result or a
									// non-null error_description becomes an exception. Otherwise
									// the parsed object is returned.
									response.EnsureSuccessStatusCode();

									token = JsonConvert.DeserializeObject<ABHToken>(response.Content.ReadAsStringAsync().Result) ?? throw new Exception("No ha sido posible obtener el Token ABH.");
									if (token.error_description != null)
									{
										throw new Exception(token.error_description);
									}
								}
								catch (HttpRequestException)
								{
									token = JsonConvert.DeserializeObject<ABHToken>(response.Content.ReadAsStringAsync().Result) ?? throw new Exception("No ha sido posible obtener el Token ABH.");
									if (token.error_description != null)
									{
										throw new Exception(token.error_description);
									}
								}
							}
						}
					}

					return token;
				}
			}
			catch (AggregateException ex)
			{
				// Flatten merges nested AggregateExceptions, and the message then embeds the first
				// inner exception's full text.
				throw new Exception(String.Format("ABHService.getToken: {0}", ex.Flatten().InnerException));
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("ABHService.getToken: {0}", ex.Message));
			}
		}
	}

	/// <summary>
	/// Holds one ABH_Integraciones row as read by getABHParams.
	/// </summary>
	public class ABHParams
	{
		[Required]
		public String IdAplicacion;
		[Required]
		public String ClientId;
		[Required]
		public String ClienteSecret;
		[Required]
		public String Scope;
		[Required]
		public String EndPointEntorno;
		[Required]
		public String TenantId;
		[Required]
		public String EndPointLogin;
	}
}
