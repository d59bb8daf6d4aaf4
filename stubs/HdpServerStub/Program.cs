// STAND-IN, not part of the product: a small in-memory replacement for the HDP server, the NAS that the
// agent pairs with and that commands other machines, which can't be had here. It serves only what the
// project's code calls: the backup server API under /vmbackup/api/v1 and the management API under
// /hdppro/api/v1, with real state (one account from the settings, JWT pairs, inventories, a template,
// jobs, workloads, uploads) kept in memory. Start:
//   dotnet run --project stubs/HdpServerStub -- --urls http://127.0.0.1:18080 [--Hdp:Password=...]
// Settings: section "Hdp" in appsettings.json (class StubOptions), each one also as --Hdp:<Name>=<value>.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using HdpServerStub;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("Hdp").Get<StubOptions>() ?? new StubOptions();
builder.Services.AddSingleton(options).AddSingleton<TokenService>().AddSingleton<Store>();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var tokens = app.Services.GetRequiredService<TokenService>();
var store = app.Services.GetRequiredService<Store>();
var log = app.Logger;

// The tray app asks for health without an API version, as "/hdppro/api//health": repeated slashes count as one.
app.Use((context, next) =>
{
    while (context.Request.Path.Value!.Contains("//"))
        context.Request.Path = context.Request.Path.Value.Replace("//", "/");
    return next(context);
});
app.UseRouting();

// Return codes of the 401 answers.
const int WrongCredentials = 1001, WrongSecurityCode = 1002, InvalidToken = 1003;

// ---- Backup server API ----
var api = app.MapGroup("/vmbackup/api/v1");

api.MapGet("/swagger.json", (EndpointDataSource source) => new
{
    openapi = "3.0.1",
    info = new { title = options.Name, version = "v1" },
    paths = source.Endpoints.OfType<RouteEndpoint>()
        .Where(e => e.RoutePattern.RawText!.StartsWith("/vmbackup/api/v1/"))
        .GroupBy(e => e.RoutePattern.RawText!["/vmbackup/api/v1".Length..])
        .ToDictionary(g => g.Key, g => g
            .SelectMany(e => e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? [])
            .Distinct().ToDictionary(m => m.ToLowerInvariant(), _ => new { }))
});

api.MapPost("/auth/login", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (Str(body["username"]) != options.Username || Str(body["password"]) != options.Password)
        return Error(401, WrongCredentials, "Incorrect username or password.");
    // The agent sends the code as "totp".
    if (!string.IsNullOrEmpty(options.SecurityCode) && Str(body["totp"]) != options.SecurityCode)
        return Error(401, WrongSecurityCode, "Incorrect security code.");
    log.LogInformation("Login of '{User}' (device {Device}).", options.Username, Str(body["device_id"]));
    return Results.Ok(tokens.IssuePair());
});

// Bearer: the refresh token; body: the access token of the same pair (expired or not).
api.MapPost("/auth/refresh", async (HttpRequest request) =>
{
    var user = tokens.Validate(Bearer(request), TokenService.Refresh);
    var body = await ReadBody(request);
    if (user is null || tokens.Validate(Str(body["access_token"]), TokenService.Access, checkLifetime: false) != user)
        return Error(401, InvalidToken, "Invalid or expired token.");
    return Results.Ok(tokens.IssuePair());
});

// Files for the install method (api_url + "/hdp-agent/files/hdp-agent.zip") and the update manager's download_url.
api.MapGet("/hdp-agent/files/{name}", (string name) =>
{
    var path = string.IsNullOrEmpty(options.FilesDir) ? null : Path.Combine(options.FilesDir, Path.GetFileName(name));
    return path is not null && File.Exists(path)
        ? Results.File(path, "application/octet-stream", Path.GetFileName(path))
        : Error(404, 404, $"File '{name}' not found.");
});

// Everything below needs a valid access token.
var secured = api.MapGroup("").AddEndpointFilter(async (context, next) =>
    tokens.Validate(Bearer(context.HttpContext.Request), TokenService.Access) is null
        ? Error(401, InvalidToken, "Invalid or expired token.")
        : await next(context));

secured.MapGet("/auth", (HttpRequest request) => Results.Ok(new
{
    hdp_uuid = options.HdpUuid,
    user_uuid = options.UserUuid,
    name = options.Username,
    verify_sid = request.Query["verify_sid"].ToString()
}));

secured.MapPost("/inventories", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var address = Str(body["address"]);
    if (string.IsNullOrEmpty(address) || body["port"] is null)
        return Error(400, 400, "address and port are required.");
    var inventory = new Inventory
    {
        name = Str(body["name"]) ?? "",
        hostname = address,
        port = body["port"]!.GetValue<int>(),
        tls = body["tls"]?.GetValue<bool>() ?? false,
        creator_id = tokens.Validate(Bearer(request), TokenService.Access)!,
        // The agent's own interfaces: HDP learns them from the agent; a caller may hand them in here.
        network_interfaces = body["network_interfaces"]?.Deserialize<List<HdpServerStub.NetworkInterface>>() ?? [],
        AccessToken = Str(body["access_token"]),
        RefreshToken = Str(body["refresh_token"])
    };
    lock (store)
        store.Inventories[inventory.uuid] = inventory;
    log.LogInformation("Created inventory '{Id}' at {Address}:{Port}.", inventory.uuid, address, inventory.port);
    if (options.RegisterInventories)
        await RegisterWithAgent(inventory);
    return Results.Json(new { id = inventory.uuid }, statusCode: 201);
});

secured.MapGet("/inventories", () => { lock (store) return Results.Ok(new { data = store.Inventories.Values.ToList() }); });

secured.MapGet("/inventories/{id}", (string id) =>
{
    lock (store)
        return store.Inventories.TryGetValue(id, out var inventory) ? Results.Ok(inventory) : NotFound("inventory", id);
});

// New tokens (or address) of an inventory.
secured.MapPut("/inventories/{id}", async (string id, HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (store)
    {
        if (!store.Inventories.TryGetValue(id, out var inventory))
            return NotFound("inventory", id);
        inventory.AccessToken = Str(body["access_token"]) ?? inventory.AccessToken;
        inventory.RefreshToken = Str(body["refresh_token"]) ?? inventory.RefreshToken;
        inventory.hostname = Str(body["address"]) ?? inventory.hostname;
        inventory.port = body["port"]?.GetValue<int>() ?? inventory.port;
        inventory.tls = body["tls"]?.GetValue<bool>() ?? inventory.tls;
        return Results.NoContent();
    }
});

secured.MapPost("/inventories/{id}/refresh", (string id) =>
{
    lock (store)
    {
        if (!store.Inventories.TryGetValue(id, out var inventory))
            return NotFound("inventory", id);
        inventory.refreshed_at = DateTime.UtcNow;
        return Results.NoContent();
    }
});

// The inventory's new address: the interface that carried the old one now carries the new one.
secured.MapPut("/timeback/inventories/{id}/networks", async (string id, HttpRequest request) =>
{
    var body = await ReadBody(request);
    var address = Str(body["address"]);
    if (string.IsNullOrEmpty(address) || body["route_mode"] is null)
        return Error(400, 400, "route_mode and address are required.");
    lock (store)
    {
        if (!store.Inventories.TryGetValue(id, out var inventory))
            return NotFound("inventory", id);
        foreach (var ni in inventory.network_interfaces.Where(ni => ni.ipv4_address == inventory.hostname))
            ni.ipv4_address = address;
        log.LogInformation("Inventory '{Id}' address: {Old} -> {New}.", id, inventory.hostname, address);
        inventory.hostname = address;
        inventory.route_mode = body["route_mode"]!.GetValue<int>();
        return Results.NoContent();
    }
});

secured.MapGet("/templates/current-user", () => Results.Ok(store.Template));

secured.MapPost("/jobs", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var inventoryId = Str(body["inventory_id"]) ?? "";
    var templateId = Str(body["template_id"]);
    lock (store)
    {
        if (!store.Inventories.ContainsKey(inventoryId))
            return NotFound("inventory", inventoryId);
        if (templateId != store.Template.uuid)
            return NotFound("template", templateId);
        var job = store.CreateJob(inventoryId, templateId);
        log.LogInformation("Created job '{Id}' for inventory '{Inventory}'.", job.uuid, inventoryId);
        return Results.Json(new { id = job.uuid }, statusCode: 201);
    }
});

secured.MapGet("/jobs", (string? hv_type, string? job_type) =>
{
    lock (store)
        return Results.Ok(new
        {
            data = store.Jobs.Values
                .Where(j => (hv_type is null || j.hv_type == hv_type) && (job_type is null || j.job_type == job_type))
                .ToList()
        });
});

secured.MapPost("/jobs/{id}/start", async (string id, HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (store)
    {
        if (!store.Jobs.TryGetValue(id, out var job))
            return NotFound("job", id);
        store.StartJob(job, body);
        log.LogInformation("Started job '{Id}'.", id);
        return Results.NoContent();
    }
});

// The CLI's report upload: multipart "file" or a plain body.
secured.MapPut("/timeback/diagnostic-reports", async (HttpRequest request) =>
{
    string fileName = "report.zip", contentType = request.ContentType ?? "";
    using var data = new MemoryStream();
    if (request.HasFormContentType && (await request.ReadFormAsync()).Files.FirstOrDefault() is { } file)
    {
        (fileName, contentType) = (file.FileName, file.ContentType ?? "");
        await file.CopyToAsync(data);
    }
    else
    {
        await request.Body.CopyToAsync(data);
    }
    if (data.Length == 0)
        return Error(400, 400, "The report is empty.");
    var upload = new Upload(Guid.NewGuid().ToString(), fileName, contentType, data.Length, DateTime.UtcNow) { Data = data.ToArray() };
    lock (store)
        store.DiagnosticReports.Add(upload);
    return Results.Json(new { id = upload.id }, statusCode: 201);
});

secured.MapGet("/timeback/diagnostic-reports", () => { lock (store) return Results.Ok(new { data = store.DiagnosticReports.ToList() }); });

secured.MapGet("/timeback/diagnostic-reports/{id}", (string id) =>
{
    lock (store)
        return store.DiagnosticReports.FirstOrDefault(r => r.id == id) is { } r
            ? Results.File(r.Data, "application/octet-stream", r.file_name)
            : NotFound("report", id);
});

// A URL to hand out as api_url for the update manager's status posts and the methods' result posts.
secured.MapPost("/timeback/callbacks/{name}", async (string name, HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (store)
    {
        if (!store.Callbacks.TryGetValue(name, out var list))
            store.Callbacks[name] = list = [];
        list.Add(body);
    }
    log.LogInformation("Callback '{Name}': {Body}", name, body.ToJsonString());
    return Results.NoContent();
});

secured.MapGet("/timeback/callbacks/{name}", (string name) =>
{
    lock (store)
        return Results.Ok(new { data = store.Callbacks.TryGetValue(name, out var list) ? list.ToList() : [] });
});

// Management calls of the tray app (through the agent's hdp/invoke-api).
secured.MapGet("/management/bind", (HttpRequest request) =>
    Results.Ok(new { url = string.IsNullOrEmpty(options.ManagementUrl) ? BaseUrl(request) : options.ManagementUrl }));

secured.MapGet("/management/workloads", (string? job_id) =>
{
    lock (store)
        return store.Workloads.Values.FirstOrDefault(w => w.job_id == job_id) is { } w ? Results.Ok(w) : NotFound("workload of job", job_id);
});

secured.MapGet("/management/workloads/{id}", (string id) =>
{
    lock (store)
        return store.Workloads.TryGetValue(id, out var w) ? Results.Ok(w) : NotFound("workload", id);
});

secured.MapPut("/management/workloads/{id}", async (string id, HttpRequest request) =>
{
    var policy = Str((await ReadBody(request))["policy"]);
    if (string.IsNullOrEmpty(policy))
        return Error(400, 400, "policy is required.");
    lock (store)
    {
        if (!store.Workloads.TryGetValue(id, out var w))
            return NotFound("workload", id);
        w.policy = policy;
        return Results.NoContent();
    }
});

secured.MapPost("/management/workloads/{id}", async (string id, HttpRequest request) =>
{
    var action = Str((await ReadBody(request))["action"]);
    lock (store)
    {
        if (!store.Workloads.TryGetValue(id, out var w))
            return NotFound("workload", id);
        if (action != "start")
            return Error(400, 400, $"Unknown action '{action}'.");
        store.StartJob(store.Jobs[w.job_id], null);
        return Results.NoContent();
    }
});

// ---- Management API ----
var management = app.MapGroup("/hdppro/api/v1");

management.MapGet("/workloads/join-keys/{key}", (string key, HttpRequest request) =>
{
    if (string.IsNullOrEmpty(options.JoinKey) || key != options.JoinKey)
        return ManagementError(404, "Invalid join key.");
    var url = BackupServerUrl(request);
    var pair = tokens.IssuePair();
    var template = store.Template;
    return Results.Ok(new
    {
        data = new
        {
            hdpURL = url,
            policy = new
            {
                id = template.uuid,
                name = template.name,
                schedule = template.settings.schedule,
                backupScope = template.settings.backup_scope,
                backupInstantly = template.settings.backup_instantly
            },
            managementServer = new { name = options.Name, hostname = request.Host.Host },
            backupServer = new
            {
                name = options.Name,
                hostname = new Uri(url).Host,
                hdpURL = url,
                accessToken = pair.access_token,
                refreshToken = pair.refresh_token
            }
        }
    });
});

// Body: {key, inventoryID} or {joinKey, inventoryId}, as the two quick-setup copies send it.
management.MapPost("/workloads/pc-workload", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var key = Str(body["key"] ?? body["joinKey"]);
    var inventoryId = Str(body["inventoryID"] ?? body["inventoryId"]) ?? "";
    if (string.IsNullOrEmpty(options.JoinKey) || key != options.JoinKey)
        return ManagementError(403, "Invalid join key.");
    lock (store)
    {
        if (!store.Inventories.ContainsKey(inventoryId))
            return ManagementError(404, $"Inventory {inventoryId} not found.");
        if (store.Workloads.Values.FirstOrDefault(w => w.inventory_id == inventoryId) is { } existing)
            return ManagementError(409, $"workload {existing.uuid}, already exists for inventory {inventoryId}.");
        var job = store.Jobs.Values.FirstOrDefault(j => j.inventory_id == inventoryId)
            ?? store.CreateJob(inventoryId, store.Template.uuid);
        var workload = new Workload { policy = store.Template.uuid, job_id = job.uuid, inventory_id = inventoryId };
        store.Workloads[workload.uuid] = workload;
        log.LogInformation("Created workload '{Id}' for inventory '{Inventory}'.", workload.uuid, inventoryId);
        return Results.Ok(new { data = new { connectionKey = workload.ConnectionKey, workloadID = workload.uuid } });
    }
});

management.MapGet("/workloads/pc-connection-keys/{key}", (string key, HttpRequest request) =>
{
    lock (store)
        if (!store.Workloads.Values.Any(w => w.ConnectionKey == key))
            return ManagementError(404, "Invalid connection key.");
    var pair = tokens.IssuePair();
    return Results.Ok(new { data = new { hdpURL = BackupServerUrl(request), accessToken = pair.access_token, refreshToken = pair.refresh_token } });
});

IResult Health() => Results.Ok(new { status = "ok" });
management.MapGet("/health", Health);
app.MapGet("/hdppro/api/health", Health);

app.Run();

// ---- helpers ----
static async Task<JsonObject> ReadBody(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    try
    {
        return JsonNode.Parse(text) as JsonObject ?? [];
    }
    catch (JsonException)
    {
        return [];
    }
}

static string? Str(JsonNode? node) =>
    node is JsonValue value && value.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

static string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
}

static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

string BackupServerUrl(HttpRequest request) =>
    string.IsNullOrEmpty(options.BackupServerUrl) ? BaseUrl(request) : options.BackupServerUrl;

static IResult Error(int status, int code, string message) =>
    Results.Json(new { return_code = code, message }, statusCode: status);

static IResult NotFound(string what, string? id) => Error(404, 404, $"No {what} '{id}'.");

static IResult ManagementError(int status, string message) =>
    Results.Json(new { error = new { code = status, message } }, statusCode: status);

// HDP registers a new inventory with its agent (the agent's POST registration, with the inventory's
// own token). Only agents on this machine's loopback address are called.
async Task RegisterWithAgent(Inventory inventory)
{
    if (!IPAddress.TryParse(inventory.hostname, out var ip) || !IPAddress.IsLoopback(ip))
    {
        log.LogWarning("Inventory '{Id}': agent address {Address} is not loopback; not registered.", inventory.uuid, inventory.hostname);
        return;
    }
    using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
    using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    client.DefaultRequestHeaders.Authorization = new("Bearer", inventory.AccessToken);
    var url = $"{(inventory.tls ? "https" : "http")}://{inventory.hostname}:{inventory.port}/registration";
    try
    {
        using var response = await client.PostAsJsonAsync(url, new { hdp_uuid = options.HdpUuid, inventory_id = inventory.uuid });
        log.LogInformation("Registered inventory '{Id}' with {Url}: {Status}.", inventory.uuid, url, (int)response.StatusCode);
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
    {
        log.LogWarning("Inventory '{Id}': registration with {Url} failed: {Error}", inventory.uuid, url, e.Message);
    }
}
