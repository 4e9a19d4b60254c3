using System.Net.Http.Json;
using System.Text.Json;

namespace Garbebex.Server.Tests;

[Collection(ServerCollection.Name)]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task Server_starts_migrates_and_reports_health()
    {
        var health = await server.Client.GetFromJsonAsync<JsonElement>("/health");
        // A reply here means the host started, and the database check must report ok.
        Assert.Equal("ok", health.GetProperty("database").GetProperty("status").GetString());
    }
}
