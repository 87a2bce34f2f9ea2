/*
 * Maps the OAuth token endpoint's JSON, which holds either the access token fields or the error
 * fields. EndPointEntorno and TenantId are filled in by ABHService from configuration.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace CalneRel.Services
{
	[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
	public class ABHToken
	{
		[Required]
		public string access_token;
		[Required]
		public string token_type;
		[Required]
		public int expires_in;
		public string error;
		public string error_description;
		public string error_uri;
		public string EndPointEntorno;
		public string TenantId;
	}
}
