using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BriveVo.Backup;
using BriveVo.Classes;
using Xunit;

namespace BriveVo.Tests;

/// <summary>Proxy setting, file identity and snapshots: what the jobs rest on below the backend.</summary>
[Collection("agent")]
public class PlatformTests(StandIn standIn)
{
    [Fact]
    public void Configured_proxy_carries_the_api_client_and_the_hub()
    {
        standIn.ResetAgent();
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var conn = await proxy.AcceptTcpClientAsync();
                var stream = conn.GetStream();
                string line = new StreamReader(stream).ReadLine() ?? "";
                lock (requests) requests.Add(line);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        try
        {
            File.WriteAllText(Path.Combine(StandIn.PlatformConfigDir, "network.json"),
                JsonSerializer.Serialize(new { ProxyAddress = $"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}" }));
            File.WriteAllText(StandIn.EnvironmentFile, JsonSerializer.Serialize(new { Environment = "Producao", ApiUrl = "http://backend.invalid/" }));
            EnvironmentConfig.Load();
            App.Maquina_UUID = "proxy-test";

            Config.ConfiguraAPI().Wait();
            AgenteSocketClient.Instance.StartAsync(Auth.BaseUrl, "proxy-test", "segredo").Wait();

            lock (requests)
            {
                Assert.Contains("GET http://backend.invalid/teste/connection HTTP/1.1", requests);
                Assert.Contains(requests, r => r.StartsWith("POST http://backend.invalid/hubs/agente/negotiate?uuid=proxy-test"));
            }
        }
        finally
        {
            proxy.Stop();
            standIn.ResetAgent();
        }
    }

    [Fact]
    public void File_id_is_read_without_crashing_and_survives_a_rename()
    {
        string dir = Directory.CreateTempSubdirectory("brivevo-fileid-").FullName;
        string first = Path.Combine(dir, "a.txt");
        File.WriteAllText(first, "x");
        string id = FileIdHelper.GetFileId(first);

        File.Move(first, Path.Combine(dir, "b.txt"));

        Assert.Matches("^[0-9A-F]{8,}:[0-9A-F]{16,}$", id);
        Assert.Equal(id, FileIdHelper.GetFileId(Path.Combine(dir, "b.txt")));
        Assert.NotEqual(id, FileIdHelper.GetFileId(Directory.CreateTempSubdirectory().FullName));
    }

    [Fact]
    public void Snapshots_fall_back_to_direct_reads_without_vss()
    {
        using var provider = SnapshotProviderFactory.Create(["/tmp"]);
        Assert.False(provider.IsActive);
        Assert.Equal("/tmp/a.txt", provider.GetSnapshotFilePath("/tmp/a.txt"));

        using var vss = VssSnapshotManager.Create(["/tmp"]);
        Assert.False(vss.IsActive);
        Assert.Equal(0, VssSnapshotManager.ActiveSnapshotCount);
    }
}
