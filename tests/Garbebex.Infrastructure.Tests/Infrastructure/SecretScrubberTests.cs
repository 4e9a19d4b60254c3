using Garbebex.Infrastructure.Logging;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

public class SecretScrubberTests
{
    private const string Jwt = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2lnbmF0dXJh";

    [Fact]
    public void Scrub_masks_tokens_keys_and_connection_credentials_and_keeps_the_rest()
    {
        var text = $"bearer {Jwt} cf cfut_ABCDEFGHIJKLMNOPQRST key -----BEGIN RSA PRIVATE KEY-----\nMIIB\n-----END RSA PRIVATE KEY----- db Host=127.0.0.1;Username=app;Password=s3cret;Port=5432 ruc 20100000001";

        Assert.Equal("bearer *** cf *** key *** db Host=127.0.0.1;Username=***;Password=***;Port=5432 ruc 20100000001", SecretScrubber.Scrub(text));
        Assert.True(SecretScrubber.LooksLikeSecret(Jwt));
        Assert.False(SecretScrubber.LooksLikeSecret("F001-00000123"));
        Assert.All(new[] { "refreshToken", "ClaveSol", "UserPassword", "kekBlob" }, n => Assert.True(SecretScrubber.IsSensitiveName(n)));
        Assert.False(SecretScrubber.IsSensitiveName("RazonSocial"));
    }
}
