using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Start, logins, List, Object and Process on the SQL Server stand-in.</summary>
[Collection("Api")]
public class CoreTests
{
    private readonly ApiFixture _fixture;

    public CoreTests(ApiFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task SwaggerPublishesTheDatabasePaths()
    {
        var doc = JObject.Parse(await _fixture.Factory.CreateClient().GetStringAsync("swagger/v1/swagger.json"));
        var paths = ((JObject)doc["paths"]!).Properties().Select(p => p.Name).ToList();
        Assert.Contains("/api/Process/pAPI_Pedido_Crear", paths);
        Assert.Contains(paths, p => p.StartsWith("/api/List/"));
    }
}
