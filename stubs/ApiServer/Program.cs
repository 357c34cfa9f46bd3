// Stand-in for the BriveVo backend (REST API under EnvironmentConfig.BaseUrl and the SignalR hub
// /hubs/agente). The real backend is a server that commands other machines and cannot be had here,
// so this plain server keeps its state in memory and answers every call of ../shared/API.md from
// what the agent sends. The /stub/... routes stand for the portal's people (the operator): they
// register enrolment keys, authorize pairings, define routines, revoke machines, offer updates,
// push hub orders and read back what the agent recorded.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
builder.Services.AddSingleton<Backend>();
var app = builder.Build();
var backend = app.Services.GetRequiredService<Backend>();
var hub = app.Services.GetRequiredService<IHubContext<AgentHub>>();

string BaseOf(HttpRequest req) => $"{req.Scheme}://{req.Host}/";
IResult Json(object value) => Results.Json(value);

// Every agente/{uuid}/... call needs that machine's secret, except the silent bootstrap.
app.Use(async (ctx, next) =>
{
    var parts = ctx.Request.Path.Value!.Trim('/').Split('/');
    if (parts.Length >= 3 && parts[0] == "agente" && parts[1] != "pareamento" && parts[2] != "migrar-identidade"
        && !backend.IsAuthorized(parts[1], ctx.Request.Headers["X-ZaltaTo-Token"]))
    {
        ctx.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/teste/connection", () => Results.Ok());

// ── Identity ────────────────────────────────────────────────────────────────
app.MapPost("/agente/{uuid}/migrar-identidade", (string uuid) =>
    backend.KnownUuids.ContainsKey(uuid) ? Json(new { machineSecret = backend.Bind(uuid) }) : Results.NotFound());

app.MapPost("/agente/provisionar", (JsonElement body) =>
{
    string key = body.GetProperty("enrollmentKey").GetString() ?? "";
    if (!backend.EnrollmentKeys.ContainsKey(key))
        return Results.Json(new { message = "Chave de instalação inválida ou expirada." }, statusCode: 403);
    string uuid = body.GetProperty("uuid").GetString() ?? Guid.NewGuid().ToString();
    return Json(new { machineSecret = backend.Bind(uuid), uuid });
});

app.MapPost("/agente/pareamento/iniciar", (JsonElement body) =>
{
    var session = new PairingSession
    {
        Uuid = body.GetProperty("uuid").GetString() ?? "",
        Code = $"VS-{RandomNumberGenerator.GetHexString(3)}-{RandomNumberGenerator.GetHexString(3)}",
        Pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
        Token = RandomNumberGenerator.GetHexString(32, lowercase: true)
    };
    backend.Pairings[session.Token] = session;
    return Json(new { codigoPareamento = session.Code, pinConfirmacao = session.Pin, sessionToken = session.Token });
});

app.MapGet("/agente/pareamento/status/{token}", (string token) =>
    backend.Pairings.TryGetValue(token, out var s)
        ? Json(new { status = s.Status, machineSecret = s.Secret, uuid = s.Status == "Authorized" ? s.Uuid : null })
        : Results.NotFound());

// ── Update gate ─────────────────────────────────────────────────────────────
app.MapGet("/agente/{uuid}/update/{versao}", (string uuid, string versao, HttpRequest req) =>
{
    var offer = backend.Update;
    return offer == null
        ? Json(new { numero = versao, link = "", update = false })
        : Json(new { numero = offer.Numero, link = $"{BaseOf(req)}storage/update/{offer.Numero}", update = offer.Numero != versao });
});

app.MapGet("/storage/update/{numero}", (string numero) =>
    backend.Update is { } offer && offer.Numero == numero ? Results.Bytes(Crypto.Gzip(offer.File)) : Results.NotFound());

// ── Backup cycle ────────────────────────────────────────────────────────────
app.MapGet("/agente/{uuid}/check", (string uuid, HttpRequest req) =>
{
    var m = backend.Machine(uuid);
    lock (m) return Json(m.InfoRotinas($"{BaseOf(req)}storage/{uuid}/", m.Routines.Values.Where(r => r.Due)));
});

app.MapGet("/agente/{uuid}/info/{rotinaId:int}", (string uuid, int rotinaId, HttpRequest req) =>
{
    var m = backend.Machine(uuid);
    lock (m) return Json(m.InfoRotinas($"{BaseOf(req)}storage/{uuid}/", m.Routines.Values.Where(r => r.Id == rotinaId)));
});

app.MapGet("/storage/{uuid}/{rotinaId:int}/paths", (string uuid, int rotinaId) =>
{
    var m = backend.Machine(uuid);
    lock (m)
        return m.Routines.TryGetValue(rotinaId, out var r) && r.Paths != null
            ? Results.Bytes(Crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(r.Paths), uuid))
            : Results.NotFound();
});

app.MapGet("/agente/{uuid}/backupstate/{rotinaId:int}", (string uuid, int rotinaId, HttpRequest req) =>
    Results.Text($"{BaseOf(req)}storage/{uuid}/{rotinaId}/state"));

app.MapGet("/storage/{uuid}/{rotinaId:int}/state", (string uuid, int rotinaId) =>
{
    var m = backend.Machine(uuid);
    lock (m)
        return m.Routines.TryGetValue(rotinaId, out var r) && r.State != null
            ? Results.Bytes(Crypto.Seal(r.State, uuid))
            : Results.NotFound();
});

app.MapPut("/storage/{uuid}/{rotinaId:int}/state", async (string uuid, int rotinaId, HttpRequest req) =>
{
    byte[] body = await ReadBody(req);
    var m = backend.Machine(uuid);
    lock (m) m.Routine(rotinaId).State = body;
    return Results.Ok();
});

app.MapPost("/agente/{uuid}/uploadurls/{rotinaId:int}/{versao:int}", (string uuid, int rotinaId, int versao, List<string> hashes, HttpRequest req) =>
{
    string root = $"{BaseOf(req)}storage/{uuid}/";
    var m = backend.Machine(uuid);
    var blocks = hashes.ToDictionary(h => h, h => m.Blocks.ContainsKey(h) ? "" : $"{root}blocks/{h}");
    return Json(new { manifest = $"{root}{rotinaId}/manifest/{versao}", blocks });
});

app.MapPut("/storage/{uuid}/blocks/{hash}", async (string uuid, string hash, HttpRequest req) =>
{
    var m = backend.Machine(uuid);
    m.Blocks[hash] = await ReadBody(req);
    lock (m) m.UploadedBlocks.Add(hash);
    return Results.Ok();
});

app.MapGet("/storage/{uuid}/blocks/{hash}", (string uuid, string hash) =>
    backend.Machine(uuid).Blocks.TryGetValue(hash, out var data) ? Results.Bytes(data) : Results.NotFound());

app.MapPut("/storage/{uuid}/{rotinaId:int}/manifest/{versao:int}", async (string uuid, int rotinaId, int versao, HttpRequest req) =>
{
    byte[] body = await ReadBody(req);
    var m = backend.Machine(uuid);
    lock (m) m.Routine(rotinaId).Manifests[versao] = JsonDocument.Parse(body).RootElement.Clone();
    return Results.Ok();
});

app.MapGet("/storage/{uuid}/{rotinaId:int}/manifest/{versao:int}", (string uuid, int rotinaId, int versao) =>
{
    var m = backend.Machine(uuid);
    lock (m)
        return m.Routines.TryGetValue(rotinaId, out var r) && r.Manifests.TryGetValue(versao, out var manifest)
            ? Json(manifest) : Results.NotFound();
});

app.MapGet("/agente/{uuid}/ping/{rotinaId:int}", (string uuid, int rotinaId, int progresso) =>
{
    var m = backend.Machine(uuid);
    lock (m) m.Pings.Add(new { rotinaId, progresso });
    return Results.Ok();
});

app.MapGet("/agente/{uuid}/backupdone/{rotinaId:int}/{status:int}", (string uuid, int rotinaId, int status, ulong totalSize) =>
{
    var m = backend.Machine(uuid);
    lock (m)
    {
        m.BackupsDone.Add(new { rotinaId, status, totalSize });
        m.Routine(rotinaId).Due = false;
        m.MaxBackupSize = m.MaxBackupSize > totalSize ? m.MaxBackupSize - totalSize : 0;
        return Results.Text(m.MaxBackupSize.ToString());
    }
});

app.MapPost("/agente/{uuid}/telemetria", (string uuid, JsonElement body) =>
{
    var m = backend.Machine(uuid);
    lock (m) m.Telemetry.Add(body.Clone());
    return Results.Ok();
});

app.MapHub<AgentHub>("/hubs/agente");

// ── Operator surface ────────────────────────────────────────────────────────
app.MapPost("/stub/enrollment-keys", (JsonElement body) =>
{
    backend.EnrollmentKeys[body.GetProperty("key").GetString()!] = 0;
    return Results.Ok();
});

app.MapPost("/stub/known-machines", (JsonElement body) =>
{
    backend.KnownUuids[body.GetProperty("uuid").GetString()!] = 0;
    return Results.Ok();
});

app.MapPost("/stub/pairing/authorize", (JsonElement body) =>
{
    string code = body.GetProperty("code").GetString() ?? "";
    var session = backend.Pairings.Values.FirstOrDefault(s => s.Code == code && s.Status == "Pending");
    if (session == null) return Results.NotFound();
    if (body.GetProperty("pin").GetString() != session.Pin) return Results.Json(new { message = "PIN incorreto." }, statusCode: 403);
    session.Secret = backend.Bind(session.Uuid);
    session.Status = "Authorized";
    return Results.Ok();
});

app.MapPost("/stub/pairing/block", (JsonElement body) =>
{
    string code = body.GetProperty("code").GetString() ?? "";
    var session = backend.Pairings.Values.FirstOrDefault(s => s.Code == code);
    if (session == null) return Results.NotFound();
    session.Status = "Blocked";
    return Results.Ok();
});

app.MapPost("/stub/machines/{uuid}/revoke", async (string uuid) =>
{
    var m = backend.Machine(uuid);
    m.Secret = null;
    backend.KnownUuids.TryRemove(uuid, out _);
    if (m.HubConnection is { } conn)
        await hub.Clients.Client(conn).SendAsync("AcessoRevogado", new { motivo = "Máquina desconectada no portal." });
    return Results.Ok();
});

app.MapPost("/stub/machines/{uuid}/settings", (string uuid, JsonElement body) =>
{
    var m = backend.Machine(uuid);
    lock (m)
    {
        if (body.TryGetProperty("maxBackupSize", out var v)) m.MaxBackupSize = v.GetUInt64();
        if (body.TryGetProperty("blockSize", out v)) m.BlockSize = v.GetInt32();
        if (body.TryGetProperty("doRemap", out v)) m.DoRemap = v.GetBoolean();
        if (body.TryGetProperty("doUpdate", out v)) m.DoUpdate = v.GetBoolean();
    }
    return Results.Ok();
});

app.MapPost("/stub/machines/{uuid}/routines", (string uuid, JsonElement body) =>
{
    var m = backend.Machine(uuid);
    lock (m)
    {
        var r = m.Routine(body.GetProperty("rotinaId").GetInt32());
        r.Nome = body.GetProperty("rotinaNome").GetString() ?? "";
        r.Paths = body.GetProperty("paths").Deserialize<Dictionary<string, long>>();
        r.IsAutomated = body.TryGetProperty("isAutomated", out var a) && a.GetBoolean();
        r.Due = !body.TryGetProperty("due", out var d) || d.GetBoolean();
    }
    return Results.Ok();
});

app.MapPost("/stub/machines/{uuid}/routines/{rotinaId:int}/due", (string uuid, int rotinaId) =>
{
    var m = backend.Machine(uuid);
    lock (m) m.Routine(rotinaId).Due = true;
    return Results.Ok();
});

// The path list is a stored object: deleting it makes the routine's next fetch fail.
app.MapDelete("/stub/machines/{uuid}/routines/{rotinaId:int}/paths", (string uuid, int rotinaId) =>
{
    var m = backend.Machine(uuid);
    lock (m) m.Routine(rotinaId).Paths = null;
    return Results.Ok();
});

app.MapGet("/stub/machines/{uuid}", (string uuid) =>
{
    var m = backend.Machine(uuid);
    lock (m)
        return Json(new
        {
            uuid,
            paired = m.Secret != null,
            hubConnected = m.HubConnection != null,
            maxBackupSize = m.MaxBackupSize,
            encriptionKey = m.EncriptionKey,
            routines = m.Routines.Values.Select(r => new
            {
                rotinaId = r.Id, rotinaNome = r.Nome, due = r.Due, hasState = r.State != null,
                state = r.State == null ? (JsonElement?)null : JsonDocument.Parse(r.State).RootElement.Clone(),
                manifests = r.Manifests.ToDictionary(k => k.Key.ToString(), k => k.Value)
            }),
            uploadedBlocks = m.UploadedBlocks.ToList(),
            backupsDone = m.BackupsDone.ToList(),
            pings = m.Pings.ToList(),
            telemetry = m.Telemetry.ToList(),
            hubReports = m.HubReports.ToList()
        });
});

app.MapPost("/stub/update", async (string numero, HttpRequest req) =>
{
    backend.Update = new UpdateOffer(numero, await ReadBody(req));
    return Results.Ok();
});

app.MapDelete("/stub/update", () =>
{
    backend.Update = null;
    return Results.Ok();
});

// Pushes a hub order to one machine. The body, when present, is the JSON array of arguments.
// ListarDiretorios and DetectarInstanciasBanco return the agent's result.
app.MapPost("/stub/machines/{uuid}/hub/{method}", async (string uuid, string method, HttpRequest req) =>
{
    var conn = backend.Machine(uuid).HubConnection;
    if (conn == null) return Results.Conflict(new { message = "Máquina sem conexão ao hub." });
    byte[] body = await ReadBody(req);
    object?[] callArgs = body.Length == 0 ? [] : JsonSerializer.Deserialize<JsonElement[]>(body)!.Cast<object?>().ToArray();
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
    if (method is "ListarDiretorios" or "DetectarInstanciasBanco")
        return Json(await hub.Clients.Client(conn).InvokeCoreAsync<JsonElement>(method, callArgs, cts.Token));
    await hub.Clients.Client(conn).SendCoreAsync(method, callArgs, cts.Token);
    return Results.Ok();
});

app.Run();

static async Task<byte[]> ReadBody(HttpRequest req)
{
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    return ms.ToArray();
}

class Backend
{
    public ConcurrentDictionary<string, byte> EnrollmentKeys { get; } = new();
    public ConcurrentDictionary<string, byte> KnownUuids { get; } = new();
    public ConcurrentDictionary<string, PairingSession> Pairings { get; } = new();
    public ConcurrentDictionary<string, MachineRecord> Machines { get; } = new(StringComparer.OrdinalIgnoreCase);
    public UpdateOffer? Update { get; set; }

    public MachineRecord Machine(string uuid) => Machines.GetOrAdd(uuid, _ => new MachineRecord());

    /// <summary>Gives the machine a new secret; an earlier one stops working.</summary>
    public string Bind(string uuid)
    {
        string secret = "vsf_sec_" + RandomNumberGenerator.GetHexString(40, lowercase: true);
        Machine(uuid).Secret = secret;
        return secret;
    }

    public bool IsAuthorized(string uuid, string? token) =>
        Machines.TryGetValue(uuid, out var m) && m.Secret != null && m.Secret == token;
}

class PairingSession
{
    public string Uuid { get; set; } = "";
    public string Code { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Token { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string? Secret { get; set; }
}

record UpdateOffer(string Numero, byte[] File);

class Routine
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public Dictionary<string, long>? Paths { get; set; }
    public bool IsAutomated { get; set; }
    public bool Due { get; set; }
    public byte[]? State { get; set; }
    public SortedDictionary<int, JsonElement> Manifests { get; } = new();
}

class MachineRecord
{
    public string? Secret { get; set; }
    public string? HubConnection { get; set; }
    public ulong MaxBackupSize { get; set; } = 10UL * 1024 * 1024 * 1024;
    public int BlockSize { get; set; } = 1024 * 1024;
    public string EncriptionKey { get; } = RandomNumberGenerator.GetHexString(32);
    public bool DoRemap { get; set; }
    public bool DoUpdate { get; set; }
    public Dictionary<int, Routine> Routines { get; } = new();
    public ConcurrentDictionary<string, byte[]> Blocks { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> UploadedBlocks { get; } = new();
    public List<object> BackupsDone { get; } = new();
    public List<object> Pings { get; } = new();
    public List<JsonElement> Telemetry { get; } = new();
    public List<object> HubReports { get; } = new();

    public Routine Routine(int id) => Routines.TryGetValue(id, out var r) ? r : Routines[id] = new Routine { Id = id };

    public object InfoRotinas(string storageUrl, IEnumerable<Routine> routines) => new
    {
        info = new { maxBackupSize = MaxBackupSize, blockSize = BlockSize, empresaId = 1, clienteId = 1, encriptionKey = EncriptionKey, doRemap = DoRemap, doUpdate = DoUpdate },
        rotinasLink = routines.Select(r => new
        {
            url = $"{storageUrl}{r.Id}/paths",
            rotinaNome = r.Nome,
            stateUrl = r.State == null ? null : $"{storageUrl}{r.Id}/state",
            rotinaId = r.Id,
            isAutomated = r.IsAutomated
        }).ToList()
    };
}

/// <summary>The agent's hub: one connection per machine uuid, authenticated by its secret.</summary>
class AgentHub(Backend backend) : Hub
{
    public override Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()!.Request.Query;
        string uuid = query["uuid"].ToString();
        if (!backend.IsAuthorized(uuid, query["token"]))
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["uuid"] = uuid;
        backend.Machine(uuid).HubConnection = Context.ConnectionId;
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("uuid", out var uuid) && backend.Machine((string)uuid!) is { } m && m.HubConnection == Context.ConnectionId)
            m.HubConnection = null;
        return Task.CompletedTask;
    }

    public void ReportarProgresso(string uuid, int rotinaId, int progresso, string etapa, long bytesEnviados, long velocidadeBps)
    {
        var m = backend.Machine(uuid);
        lock (m) m.HubReports.Add(new { metodo = "ReportarProgresso", rotinaId, progresso, etapa, bytesEnviados, velocidadeBps });
    }

    public void ReportarStatus(string uuid, string status, string? detalhe)
    {
        var m = backend.Machine(uuid);
        lock (m) m.HubReports.Add(new { metodo = "ReportarStatus", status, detalhe });
    }
}

/// <summary>The gzip + AES-256-CBC form of path lists and states (key = SHA-256 of the uuid, IV first).</summary>
static class Crypto
{
    public static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(data);
        return ms.ToArray();
    }

    public static byte[] Seal(byte[] json, string uuid)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(uuid));
        aes.GenerateIV();
        return [.. aes.IV, .. aes.EncryptCbc(Gzip(json), aes.IV)];
    }
}
