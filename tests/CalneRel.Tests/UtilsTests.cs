using System.Net;
using System.Net.Http.Json;
using ApiObjects;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Utils, the token check, the settings providers.</summary>
[Collection("Api")]
public class UtilsTests
{
    private readonly HttpClient _client;

    public UtilsTests(ApiFixture fixture) => _client = fixture.Factory.CreateClient();

    [Fact]
    public async Task AliveAndVivo()
    {
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("api/utils/alive")).StatusCode);
        Assert.Equal("OK", JObject.Parse(await _client.GetStringAsync("api/utils/vivo"))["data"]!.ToString());
    }

    [Fact]
    public async Task EncryptedValueIsReadBackByTheSettingsProvider()
    {
        var posted = JObject.Parse(await (await _client.PostAsJsonAsync("api/utils/encrypt", "secreto")).Content.ReadAsStringAsync())["data"]!.ToString();
        var got = JObject.Parse(await _client.GetStringAsync("api/utils/Encriptar?Cadena=secreto"))["data"]!.ToString();
        Assert.Equal(posted, got);
        Assert.NotEqual("secreto", got);

        var file = Path.GetTempFileName();
        File.WriteAllText(file, $"{{\"Data\":{{\"user\":\"{got}\"}}}}");
        var config = new ConfigurationBuilder().AddEncryptedAESProvider(file).Build();
        Assert.Equal("secreto", config["Data:user"]);
    }

    [Fact]
    public void DataProtectionSettingsProviderDecryptsWithTheMachinesKeys()
    {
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
}
