#:sdk Microsoft.NET.Sdk.Web
#:project ../001_BriviRa/BriviRa.csproj
#:property PublishAot=false

// The library's blacklist page over a gateway's database, on the local administration host.
// Usage: dotnet run samples/blacklist-admin.cs -- <socket> <databaseFile> <sqliteLibrary>
using BriviRa;
using BriviRa.Administration;

var store = BlacklistStore.OpenExistingExternal(args[1], args[2]);
var builder = LocalAdministrationHost.CreateBuilder(args[0]);
builder.Services.AddAntiforgery();
// No sign-in here: the socket's owner-only folder is the access control, so the policy admits
// every request that reaches the socket.
builder.Services.AddAuthorization(options =>
    options.AddPolicy(BlacklistAdministration.PolicyName, policy => policy.RequireAssertion(_ => true)));
var app = builder.Build();
app.MapBriviRaBlacklist(_ => store);
app.Run();
