// Stand-in for the online licensing service that TortaBex's LicensingClient calls at
// AuthOptions.Endpoint (a test hands it this address through the options). It is not that service: it
// refuses every request, whatever the action, with a 403 and {"v":1,"error":"InstallationMissing"},
// so no license is ever granted through it. Start it on this machine with
// dotnet run --project stubs/LicenseServer -- --urls https://127.0.0.1:5443
var app = WebApplication.Create(args);
RefusingLicenseServer.Use(app);
app.Run();

public static class RefusingLicenseServer
{
    public static void Use(IApplicationBuilder app) => app.Run(context =>
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return context.Response.WriteAsJsonAsync(new { v = 1, error = "InstallationMissing", message = "This stand-in licensing server refuses every request." });
    });
}
