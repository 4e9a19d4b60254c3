using Garbebex.Desktop.Services;
using Garbebex.Server.Tests;

namespace Garbebex.Desktop.Tests;

/// <summary>The real server and stand-ins, on a database of their own (the server tests may run at the same time).</summary>
public sealed class DesktopServerFixture() : ServerFixture("garbebex_e2e_desktop", 6)
{
    /// <summary>A desktop API client on the running server with an in-memory session.</summary>
    public GarbebexApiClient Api(ISessionStore session)
        => new(new HttpClient { BaseAddress = Client.BaseAddress, Timeout = Client.Timeout }, session);
}

public sealed class MemorySession(string? jwt = null) : ISessionStore
{
    public void SaveJwt(string value) => jwt = value;
    public string? LoadJwt() => jwt;
    public void Clear() => jwt = null;
}

[CollectionDefinition(Name)]
public sealed class DesktopServerCollection : ICollectionFixture<DesktopServerFixture>
{
    public const string Name = "desktop-server";
}
