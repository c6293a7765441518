// Stand-in for the GIS Push web services that the add-in calls, for local runs: the layers
// service, the SAS token service and the rawjson blob container. appsettings.json holds the
// function key, the database name and the push codes with the layers each may push.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
string functionKey = app.Configuration["FunctionKey"];
string dbName = app.Configuration["DbName"];
var pushCodes = app.Configuration.GetSection("PushCodes").Get<Dictionary<string, PushCode>>();
// The push code that each machine (MAC address and user name) is registered to.
var registrations = new ConcurrentDictionary<string, string>();
var signatures = new ConcurrentDictionary<string, bool>();
string uploads = Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "uploads")).FullName;
Console.WriteLine($"Uploads are written to {uploads}");

app.MapPost("/api/GisPushLayers", (string code, LayersRequest request) =>
{
    if (code != functionKey)
    {
        return Results.Unauthorized();
    }
    string machine = $"{request.MacAddress}|{request.UserName}";
    string pushCode = string.IsNullOrEmpty(request.PushCode) ? registrations.GetValueOrDefault(machine) : request.PushCode;
    if (pushCode == null || !pushCodes.TryGetValue(pushCode, out var granted))
    {
        return Results.Ok(new { layers = new[] { new Layer { LayerName = "Not Authenticated" } } });
    }
    registrations[machine] = pushCode;
    return Results.Ok(new { dbName, userId = granted.UserId, layers = granted.Layers });
});

app.MapGet("/api/v1/integrations/gisPush/sasToken", () =>
{
    string signature = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    signatures[signature] = true;
    return Results.Ok(new { sasToken = $"?sp=cw&sig={signature}" });
});

app.MapPut("/rawjson/{name}", async (string name, string sig, HttpRequest request) =>
{
    if (sig == null || !signatures.ContainsKey(sig))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    if (request.Headers["x-ms-blob-type"] != "BlockBlob")
    {
        return Results.BadRequest();
    }
    using (var file = File.Create(Path.Combine(uploads, name)))
    {
        await request.Body.CopyToAsync(file);
    }
    return Results.StatusCode(StatusCodes.Status201Created);
});

app.Run();

record LayersRequest(string MacAddress, string UserName, string PushCode);

class PushCode
{
    public int UserId { get; set; }
    public List<Layer> Layers { get; set; }
}

class Layer
{
    public string LayerName { get; set; }
    public int EntityTypeId { get; set; }
}
