using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriveVo;
using BriveVo.Classes;
using BriveVo.Classes.IPC;
using Xunit;

namespace BriveVo.Tests;

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<StandIn> { }

/// <summary>
/// Starts the stand-in backend of stubs/ApiServer on a free loopback port, points the agent at it
/// through environment.json, and resets the agent's static state between tests.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static readonly string EnvironmentFile = "/usr/share/Lanbevan/ZaltaTo/environment.json";
    public string Url { get; }
    public HttpClient Http { get; }
    private readonly Process _server;

    public StandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";

        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "ApiServer"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        string dll = Directory.GetFiles(Path.Combine(root, "stubs", "ApiServer", "bin"), "ApiServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url.TrimEnd('/')}") { UseShellExecute = false })!;
        Http = new HttpClient { BaseAddress = new Uri(Url) };
        WaitUntil(() => { try { return Http.GetAsync("teste/connection").Result.IsSuccessStatusCode; } catch { return false; } }, 30);
        PointAgentHere();
    }

    /// <summary>Writes environment.json with ApiUrl at the stand-in and makes the agent read it.</summary>
    public void PointAgentHere()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EnvironmentFile)!);
        File.WriteAllText(EnvironmentFile, JsonSerializer.Serialize(new { Environment = "Producao", ApiUrl = Url }));
        EnvironmentConfig.Load();
    }

    /// <summary>Clears the agent's statics, its vault and its local block caches.</summary>
    public void ResetAgent()
    {
        AgenteSocketClient.Instance.StopAsync().Wait();
        IpcServer.Instance.Stop();
        App.IsServiceMode = false;
        File.Delete(MachineIdentityStore.VaultFilePath);
        MachineIdentityStore.IsRevokedOrUnpaired = false;
        App.Maquina_UUID = "";
        App.Machine_Secret = "";
        App.HttpClientInstance = null;
        Config.IsUpdateGateOpen = true;
        AgentStateManager.CurrentStatus = StatusTypes.Rodando;
        File.Delete(Path.Combine(PlatformConfigDir, "network.json"));
        if (Directory.Exists(Config.Root))
            foreach (var cache in Directory.GetFiles(Config.Root, "rotina_*_blocks.json")) File.Delete(cache);
        PointAgentHere();
    }

    public static string PlatformConfigDir => BriveVo.Classes.Platform.PlatformProvider.Current.GetConfigDirectory();

    /// <summary>Enrols a fresh machine uuid with a key the operator registered; returns the uuid.</summary>
    public string PairNewMachine()
    {
        ResetAgent();
        string key = "vsf_tok_" + Guid.NewGuid().ToString("N");
        Post("stub/enrollment-keys", new { key });
        App.Maquina_UUID = Guid.NewGuid().ToString("N");
        var res = MachineIdentityStore.EnrollWithKeyAsync(key).Result;
        Assert.True(res.Success, res.Message);
        return App.Maquina_UUID;
    }

    public HttpResponseMessage Post(string path, object? body = null) =>
        Http.PostAsync(path, body == null ? null : JsonContent.Create(body)).Result;

    public JsonElement Machine(string uuid) => Http.GetFromJsonAsync<JsonElement>($"stub/machines/{uuid}").Result;

    public void AddRoutine(string uuid, int id, IEnumerable<string> paths, bool automated = false, bool due = true) =>
        Assert.True(Post($"stub/machines/{uuid}/routines", new { rotinaId = id, rotinaNome = $"Rotina {id}", paths = paths.ToDictionary(p => p, _ => 0L), isAutomated = automated, due }).IsSuccessStatusCode);

    /// <summary>Rebuilds a file from the blocks that a manifest names, as the backend would restore it.</summary>
    public byte[] Restore(string uuid, JsonElement blocks, string encriptionKey)
    {
        using var output = new MemoryStream();
        foreach (var block in blocks.EnumerateArray().OrderBy(b => b.GetProperty("Offset").GetInt64()))
        {
            byte[] sealedBlock = Http.GetByteArrayAsync($"storage/{uuid}/blocks/{block.GetProperty("Hash").GetString()}").Result;
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(encriptionKey);
            byte[] gz = aes.DecryptCbc(sealedBlock.AsSpan(16), sealedBlock.AsSpan(0, 16));
            using var unzip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
            unzip.CopyTo(output);
        }
        return output.ToArray();
    }

    public static void WaitUntil(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            Thread.Sleep(200);
        }
    }

    /// <summary>Runs Program.Main in this process and returns its exit code and console output.</summary>
    public static (int Code, string Output) RunMain(params string[] args)
    {
        var outWriter = new StringWriter();
        var oldOut = Console.Out;
        var oldErr = Console.Error;
        Console.SetOut(outWriter);
        Console.SetError(outWriter);
        try
        {
            int code = Program.Main(args).Result;
            return (code, outWriter.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>Starts the agent's own binary (the brivevo apphost built beside the tests).</summary>
    public static AgentProcess StartAgent(string args) => new(args);

    /// <summary>Runs ZaltaToWindowsService in this process, as --console does (service mode on request).</summary>
    public RunningService StartService(bool serviceMode = true)
    {
        App.IsServiceMode = serviceMode;
        // Closed here so that waiting for it waits for this service's own update check, which comes after its IPC server starts.
        Config.IsUpdateGateOpen = false;
        return new RunningService();
    }

    public void Dispose()
    {
        try { _server.Kill(true); } catch { }
        Http.Dispose();
    }
}

/// <summary>The brivevo binary run as its users run it, with its output collected.</summary>
public sealed class AgentProcess : IDisposable
{
    private readonly StringBuilder _output = new();
    public Process Process { get; }

    public AgentProcess(string args)
    {
        Process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "brivevo"), args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void WaitForOutput(string text, int seconds) => StandIn.WaitUntil(() => Output.Contains(text), seconds);

    /// <summary>Sends a Unix signal (SIGINT 2, SIGTERM 15) and waits for the exit code.</summary>
    public int Signal(int signal, int seconds = 30)
    {
        Assert.Equal(0, kill(Process.Id, signal));
        return WaitForExit(seconds);
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public int WaitForExit(int seconds = 30)
    {
        if (!Process.WaitForExit(seconds * 1000)) throw new TimeoutException("brivevo did not exit:\n" + Output);
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!Process.HasExited) Process.Kill(true); } catch { }
        Process.Dispose();
    }
}

public sealed class RunningService : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    public BriveVo.Classes.Service.ZaltaToWindowsService Service { get; } = new();

    public RunningService() => Service.StartAsync(_cts.Token).Wait();

    public void Dispose()
    {
        _cts.Cancel();
        Service.StopAsync(CancellationToken.None).Wait();
    }
}
