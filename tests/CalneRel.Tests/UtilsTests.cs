/*
 * Tests for the utility endpoints, the two encrypted configuration providers and JWT checking. The
 * encryption tests round-trip a value: the API or a data protector encrypts it, the test writes it
 * into a temporary JSON settings file, and the matching provider must decrypt it on read. The
 * token test signs its own tokens with fixed keys, using the configured issuer and audience, to
 * show they are refused, while the fixture's authenticated client is accepted.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using ApiObjects;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Utils, the token check, the settings providers.</summary>
[Collection("Api")]
public class UtilsTests
{
    private readonly ApiFixture _fixture;
    private readonly HttpClient _client;

    /// <summary>
    /// Assigns the fixture and builds a client without credentials; the token test sets this
    /// client's Authorization header, which stays within that test's own instance.
    /// </summary>
    public UtilsTests(ApiFixture fixture) => _client = (_fixture = fixture).Factory.CreateClient();

    [Fact]
    public async Task AliveAndVivo()
    {
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("api/utils/alive")).StatusCode);
        Assert.Equal("OK", JObject.Parse(await _client.GetStringAsync("api/utils/vivo"))["data"]!.ToString());
    }

    [Fact]
    public async Task EncryptedValueIsReadBackByTheSettingsProvider()
    {
        // POST encrypt and GET Encriptar must return the same ciphertext for the same input, so
        // the encryption is deterministic, and it must differ from the plaintext.
        var posted = JObject.Parse(await (await _client.PostAsJsonAsync("api/utils/encrypt", "secreto")).Content.ReadAsStringAsync())["data"]!.ToString();
        var got = JObject.Parse(await _client.GetStringAsync("api/utils/Encriptar?Cadena=secreto"))["data"]!.ToString();
        Assert.Equal(posted, got);
        Assert.NotEqual("secreto", got);

        var file = Path.GetTempFileName();
        // Doubled braces escape the interpolation, giving {"Data":{"user":"<cipher>"}}, which the
        // provider exposes under the key Data:user.
        File.WriteAllText(file, $"{{\"Data\":{{\"user\":\"{got}\"}}}}");
        var config = new ConfigurationBuilder().AddEncryptedAESProvider(file).Build();
        Assert.Equal("secreto", config["Data:user"]);
    }

    [Fact]
    public void DataProtectionSettingsProviderDecryptsWithTheMachinesKeys()
    {
        // A protector with the purpose CalneRel.ApiEncryption over this machine's default key
        // ring; the provider can only decrypt if it uses the same purpose and keys.
        var protector = new ServiceCollection().AddDataProtection().Services.BuildServiceProvider()
            .GetRequiredService<IDataProtectionProvider>().CreateProtector("CalneRel.ApiEncryption");
        var file = Path.GetTempFileName();
        File.WriteAllText(file, $"{{\"Data\":{{\"user\":\"{protector.Protect("sa")}\",\"password\":\"{protector.Protect("calnerel")}\"}}}}");
        var config = new ConfigurationBuilder().AddEncryptedDataprotectionProvider(file).Build();
        Assert.Equal("sa", config["Data:user"]);
        Assert.Equal("calnerel", config["Data:password"]);
    }

    [Fact]
    public async Task ListWithoutTokenIsUnauthorized()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.PostAsJsonAsync("api/List/Articulos", new { })).StatusCode);
    }

    [Fact]
    public async Task TokensAreSignedAndCheckedWithTheKeysOfTheSettings()
    {
        var config = _fixture.Factory.Services.GetRequiredService<IConfiguration>();
        // Tokens signed with either fixed key, with valid issuer, audience and lifetime, are still
        // refused, so validation uses another key; the fixture's client then gets 200 on the same
        // route.
        foreach (var key in new[] { "REPLACE_WITH_JWT_SIGNING_KEY_32B", "JWT_SIGNING_KEY_PLACEHOLDER_32_CHARS" })
        {
            var jwt = new JwtSecurityToken(config["hosturl"], config["ApiAuth:Audience"], new[] { new Claim("User", "ana") }, DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256));
            _client.DefaultRequestHeaders.Authorization = new("Bearer", new JwtSecurityTokenHandler().WriteToken(jwt));
            Assert.Equal(HttpStatusCode.Unauthorized, (await _client.PostAsJsonAsync("api/List/Delegaciones", new { })).StatusCode);
        }
        Assert.Equal(HttpStatusCode.OK, (await _fixture.Client().PostAsJsonAsync("api/List/Delegaciones", new { })).StatusCode);
    }
}
