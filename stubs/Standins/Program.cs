// Stand-ins for the outside servers the Garbebex server talks to (issues 6, 7), on one loopback port:
//   /licensing/*, /enroll licensing worker · /registry registry · /releases rules releases
//   /oauth-broker OAuth broker · /fcm FCM · /relay relay gateway · /sunat SUNAT (issue 7, data: --Standins:SunatDataDir)
// Start: dotnet run --project stubs/Standins -- --urls http://127.0.0.1:5100 --Standins:RulesDir=<rules folder>
using Garbebex.Stubs.Standins;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5100");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
app.MapLicensingWorker();
app.MapRegistry();
app.MapRulesReleases();
app.MapOAuthBroker();
app.MapFcm();
app.MapRelayGateway();
app.MapSunat();
app.Run();
