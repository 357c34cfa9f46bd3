using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using BriveVo.Classes;
using Xunit;

namespace BriveVo.Tests;

/// <summary>Orders pushed by the backend's hub to AgenteSocketClient.</summary>
[Collection("agent")]
public class HubTests(StandIn standIn)
{
    private string ConnectToHub()
    {
        string uuid = standIn.PairNewMachine();
        AgenteSocketClient.Instance.StartAsync(Auth.BaseUrl, App.Maquina_UUID, App.Machine_Secret).Wait();
        StandIn.WaitUntil(() => standIn.Machine(uuid).GetProperty("hubConnected").GetBoolean(), 30);
        return uuid;
    }

    private HttpResponseMessage Push(string uuid, string method, params object[] args) =>
        standIn.Http.PostAsync($"stub/machines/{uuid}/hub/{method}", args.Length == 0 ? null : JsonContent.Create(args)).Result;

    private static string TodaysLog()
    {
        string path = Path.Combine(HelperClass.LogDirectory, $"zaltato_{DateTime.Now:yyyyMMdd}.log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    [Fact]
    public void Hub_that_cannot_be_reached_at_start_is_tried_again_until_it_connects()
    {
        string uuid = standIn.PairNewMachine();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        AgenteSocketClient.Instance.StartAsync($"http://127.0.0.1:{port}/", App.Maquina_UUID, App.Machine_Secret).Wait();
        Assert.False(AgenteSocketClient.Instance.IsConnected);

        // The backend becomes reachable at that address: a plain relay to the stand-in.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var backend = new Uri(standIn.Url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var agent = await listener.AcceptTcpClientAsync();
                var server = new TcpClient();
                await server.ConnectAsync(backend.Host, backend.Port);
                _ = agent.GetStream().CopyToAsync(server.GetStream());
                _ = server.GetStream().CopyToAsync(agent.GetStream());
            }
        });
        try
        {
            StandIn.WaitUntil(() => standIn.Machine(uuid).GetProperty("hubConnected").GetBoolean(), 30);
        }
        finally
        {
            AgenteSocketClient.Instance.StopAsync().Wait();
            listener.Stop();
        }
    }

    [Fact]
    public void IniciarBackup_starts_that_routine_at_once()
    {
        string uuid = ConnectToHub();
        string root = Directory.CreateTempSubdirectory("brivevo-hub-").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "conteúdo");
        standIn.AddRoutine(uuid, 20, [root], due: false);

        Assert.True(Push(uuid, "IniciarBackup", 20).IsSuccessStatusCode);

        StandIn.WaitUntil(() => standIn.Machine(uuid).GetProperty("backupsDone").GetArrayLength() == 1, 30);
        Assert.Equal(1, standIn.Machine(uuid).GetProperty("backupsDone")[0].GetProperty("status").GetInt32());
        Assert.Contains(standIn.Machine(uuid).GetProperty("hubReports").EnumerateArray(), r => r.GetProperty("metodo").GetString() == "ReportarProgresso");
    }

    [Fact]
    public void ListarDiretorios_returns_mount_points_for_root_and_entries_for_a_folder()
    {
        string uuid = ConnectToHub();
        var root = Push(uuid, "ListarDiretorios", "Root").Content.ReadFromJsonAsync<JsonElement>().Result;
        Assert.True(root.GetProperty("pastas").TryGetProperty("/", out _));

        string folder = Directory.CreateTempSubdirectory("brivevo-list-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "f.txt"), "12345");
        var listing = Push(uuid, "ListarDiretorios", folder).Content.ReadFromJsonAsync<JsonElement>().Result;

        Assert.Equal(folder + "/", listing.GetProperty("caminho").GetString());
        Assert.True(listing.GetProperty("pastas").TryGetProperty(Path.Combine(folder, "sub") + "/", out _));
        Assert.Equal(5, listing.GetProperty("arquivos").GetProperty(Path.Combine(folder, "f.txt")).GetProperty("tamanho").GetInt64());
    }

    [Fact]
    public void DetectarInstanciasBanco_returns_the_local_mariadb_instance()
    {
        Assert.True(Directory.Exists("/var/lib/mysql/mysql"), "needs mariadb-server (apt-get install mariadb-server)");
        string uuid = ConnectToHub();

        var instances = Push(uuid, "DetectarInstanciasBanco").Content.ReadFromJsonAsync<JsonElement>().Result;

        var instance = Assert.Single(instances.EnumerateArray());
        Assert.Equal("/var/lib/mysql/", instance.GetProperty("dataDir").GetString());
        Assert.Contains(instance.GetProperty("databases").EnumerateArray(), d => d.GetProperty("name").GetString() == "mysql");
        var control = instance.GetProperty("controlFiles").EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Contains("/var/lib/mysql/ibdata1", control);
        Assert.Contains("/var/lib/mysql/mysql/", control);
    }

    [Fact]
    public void Remap_and_update_requests_are_logged_and_AcessoRevogado_clears_the_vault()
    {
        string uuid = ConnectToHub();
        int seen = TodaysLog().Length;

        Assert.True(Push(uuid, "SolicitacaoRemapeamento").IsSuccessStatusCode);
        StandIn.WaitUntil(() => TodaysLog()[seen..].Contains("Varredura completa em segundo plano desativada"), 30);

        Assert.True(Push(uuid, "SolicitacaoUpdate").IsSuccessStatusCode);
        StandIn.WaitUntil(() => TodaysLog()[seen..].Contains("Atualização necessária: False"), 30);
        StandIn.WaitUntil(() => Config.IsUpdateGateOpen, 30);

        Assert.True(Push(uuid, "AcessoRevogado", new { motivo = "teste" }).IsSuccessStatusCode);
        StandIn.WaitUntil(() => !File.Exists(MachineIdentityStore.VaultFilePath), 30);
        Assert.True(MachineIdentityStore.IsRevokedOrUnpaired);
    }
}
