using System.Text.Json;
using BriveVo.Classes;
using Xunit;

namespace BriveVo.Tests;

/// <summary>The backup cycle against the stand-in, through BackupClass as the service calls it.</summary>
[Collection("agent")]
public class BackupTests(StandIn standIn)
{
    private const int BlockSize = 64 * 1024;

    /// <summary>Nested folders, several files, one larger than the block size, one empty.</summary>
    private static string MakeTree()
    {
        string root = Directory.CreateTempSubdirectory("brivevo-backup-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "docs", "2026"));
        File.WriteAllText(Path.Combine(root, "leia-me.txt"), "primeiro arquivo");
        File.WriteAllText(Path.Combine(root, "docs", "contrato.txt"), "contrato assinado");
        File.WriteAllText(Path.Combine(root, "docs", "2026", "notas.txt"), "notas de dezembro");
        File.WriteAllBytes(Path.Combine(root, "docs", "2026", "grande.bin"), RandomBytes(3 * BlockSize + 123));
        File.WriteAllBytes(Path.Combine(root, "vazio.dat"), []);
        return root;
    }

    private static byte[] RandomBytes(int size)
    {
        var data = new byte[size];
        Random.Shared.NextBytes(data);
        return data;
    }

    private string PairWithSmallBlocks()
    {
        string uuid = standIn.PairNewMachine();
        standIn.Post($"stub/machines/{uuid}/settings", new { blockSize = BlockSize });
        return uuid;
    }

    private static JsonElement Routine(JsonElement machine, int id) =>
        machine.GetProperty("routines").EnumerateArray().Single(r => r.GetProperty("rotinaId").GetInt32() == id);

    private static JsonElement LastManifest(JsonElement machine, int id) =>
        Routine(machine, id).GetProperty("manifests").EnumerateObject().Last().Value;

    private static List<(int RotinaId, string RotinaNome, int TentativasRestantes, DateTime Proxima)> Queue() => [];

    /// <summary>The agent's client to the stand-in, with a step (a stall, a wait) before each request.</summary>
    private sealed class HookedHandler(Func<HttpRequestMessage, CancellationToken, Task> hook) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            await hook(request, token);
            return await base.SendAsync(request, token);
        }
    }

    private static void UseHookedClient(TimeSpan timeout, Func<HttpRequestMessage, CancellationToken, Task> hook)
    {
        App.HttpClientInstance = new HttpClient(new HookedHandler(hook)) { BaseAddress = new Uri(Auth.BaseUrl), Timeout = timeout };
        MachineIdentityStore.ApplyHeadersToHttpClient(App.HttpClientInstance);
    }

    [Fact]
    public void Service_backs_up_a_due_routine_by_itself()
    {
        string uuid = PairWithSmallBlocks();
        string root = MakeTree();
        standIn.AddRoutine(uuid, 10, [root]);

        using (standIn.StartService())
            StandIn.WaitUntil(() => standIn.Machine(uuid).GetProperty("backupsDone").GetArrayLength() > 0, 60);

        var machine = standIn.Machine(uuid);
        var done = machine.GetProperty("backupsDone")[0];
        long expectedSize = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal(1, done.GetProperty("status").GetInt32());
        Assert.Equal(expectedSize, done.GetProperty("totalSize").GetInt64());
        Assert.True(Routine(machine, 10).GetProperty("hasState").GetBoolean());
        Assert.NotEqual(0, machine.GetProperty("pings").GetArrayLength());
        Assert.Contains(machine.GetProperty("telemetry").EnumerateArray(), t => t.GetProperty("Status").GetString() == "Sucesso");

        var files = LastManifest(machine, 10).GetProperty("Files");
        string key = machine.GetProperty("encriptionKey").GetString()!;
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => new FileInfo(f).Length > 0))
            Assert.Equal(File.ReadAllBytes(file), standIn.Restore(uuid, files.GetProperty(file), key));
        Assert.Equal(4, files.GetProperty(Path.Combine(root, "docs", "2026", "grande.bin")).GetArrayLength());
    }

    [Fact]
    public void Incremental_runs_upload_only_changed_blocks_and_track_renames_and_deletions()
    {
        string uuid = PairWithSmallBlocks();
        string root = MakeTree();
        standIn.AddRoutine(uuid, 11, [root]);
        BackupClass.ExecutarBackup(Queue()).Wait();
        int uploadedFirst = standIn.Machine(uuid).GetProperty("uploadedBlocks").GetArrayLength();

        standIn.Post($"stub/machines/{uuid}/routines/11/due");
        BackupClass.ExecutarBackup(Queue()).Wait();
        var unchanged = standIn.Machine(uuid);
        Assert.Equal(uploadedFirst, unchanged.GetProperty("uploadedBlocks").GetArrayLength());
        Assert.Equal(2, unchanged.GetProperty("backupsDone").GetArrayLength());

        string changed = Path.Combine(root, "docs", "contrato.txt");
        string renamedFrom = Path.Combine(root, "docs", "2026", "grande.bin");
        string renamedTo = Path.Combine(root, "grande-renomeado.bin");
        string deleted = Path.Combine(root, "leia-me.txt");
        File.AppendAllText(changed, " e revisado");
        File.Move(renamedFrom, renamedTo);
        File.Delete(deleted);
        var oldBlocks = LastManifest(standIn.Machine(uuid), 11).GetProperty("Files");

        standIn.Post($"stub/machines/{uuid}/routines/11/due");
        BackupClass.ExecutarBackup(Queue()).Wait();

        var machine = standIn.Machine(uuid);
        var manifest = LastManifest(machine, 11);
        var newUploads = machine.GetProperty("uploadedBlocks").EnumerateArray().Skip(uploadedFirst).Select(h => h.GetString()).ToList();
        Assert.Equal(manifest.GetProperty("Files").GetProperty(changed).EnumerateArray().Select(b => b.GetProperty("Hash").GetString()), newUploads);
        Assert.Equal(
            Routine(standIn.Machine(uuid), 11).GetProperty("manifests").GetProperty("0").GetProperty("Files").GetProperty(renamedFrom).ToString(),
            manifest.GetProperty("Files").GetProperty(renamedTo).ToString());
        var deletedFiles = manifest.GetProperty("DeletedFiles").EnumerateArray().Select(d => d.GetString()).ToList();
        Assert.Contains(deleted, deletedFiles);
        Assert.Contains(renamedFrom, deletedFiles);
        Assert.Equal(File.ReadAllText(changed), System.Text.Encoding.UTF8.GetString(
            standIn.Restore(uuid, manifest.GetProperty("Files").GetProperty(changed), machine.GetProperty("encriptionKey").GetString()!)));
    }

    [Fact]
    public void Block_upload_that_times_out_is_tried_again_and_stays_in_the_manifest()
    {
        string uuid = standIn.PairNewMachine();
        string root = Directory.CreateTempSubdirectory("brivevo-timeout-").FullName;
        string file = Path.Combine(root, "a.bin");
        File.WriteAllBytes(file, RandomBytes(1000));
        standIn.AddRoutine(uuid, 15, [root]);
        int stalled = 0;
        UseHookedClient(TimeSpan.FromSeconds(2), async (request, token) =>
        {
            if (request.Method == HttpMethod.Put && request.RequestUri!.AbsolutePath.Contains("/blocks/") && Interlocked.Exchange(ref stalled, 1) == 0)
                await Task.Delay(TimeSpan.FromSeconds(10), token);
        });

        BackupClass.ExecutarBackup(Queue()).Wait();

        var machine = standIn.Machine(uuid);
        Assert.Equal(1, machine.GetProperty("backupsDone")[0].GetProperty("status").GetInt32());
        Assert.Equal(File.ReadAllBytes(file), standIn.Restore(uuid, LastManifest(machine, 15).GetProperty("Files").GetProperty(file), machine.GetProperty("encriptionKey").GetString()!));
    }

    [Fact]
    public void Routine_inside_a_mariadb_data_folder_adds_the_instance_control_files()
    {
        Assert.True(Directory.Exists("/var/lib/mysql/mysql"), "needs mariadb-server (apt-get install mariadb-server)");
        string uuid = standIn.PairNewMachine();
        standIn.AddRoutine(uuid, 12, ["/var/lib/mysql/sys"]);

        BackupClass.ExecutarBackup(Queue()).Wait();

        var files = LastManifest(standIn.Machine(uuid), 12).GetProperty("Files").EnumerateObject().Select(f => f.Name).ToList();
        Assert.Contains("/var/lib/mysql/ibdata1", files);
        Assert.Contains("/var/lib/mysql/aria_log_control", files);
        Assert.Contains(files, f => f.StartsWith("/var/lib/mysql/mysql/"));
        Assert.Contains(files, f => f.StartsWith("/var/lib/mysql/sys/"));
    }

    [Fact]
    public void Routine_past_the_quota_ends_as_impedimento()
    {
        string uuid = standIn.PairNewMachine();
        standIn.Post($"stub/machines/{uuid}/settings", new { maxBackupSize = 1000 });
        string root = Directory.CreateTempSubdirectory("brivevo-quota-").FullName;
        File.WriteAllBytes(Path.Combine(root, "a.bin"), RandomBytes(600));
        File.WriteAllBytes(Path.Combine(root, "b.bin"), RandomBytes(500));
        standIn.AddRoutine(uuid, 13, [root]);

        BackupClass.ExecutarBackup(Queue()).Wait();

        var done = standIn.Machine(uuid).GetProperty("backupsDone")[0];
        Assert.Equal(3, done.GetProperty("status").GetInt32());
        Assert.Equal(0, done.GetProperty("totalSize").GetInt64());
    }

    [Fact]
    public void Failed_automated_routine_is_queued_and_run_again_by_ExecutarBackupFalhas()
    {
        string uuid = standIn.PairNewMachine();
        string root = MakeTree();
        standIn.AddRoutine(uuid, 14, [root], automated: true);
        standIn.Http.DeleteAsync($"stub/machines/{uuid}/routines/14/paths").Wait();
        var queue = Queue();

        BackupClass.ExecutarBackup(queue).Wait();

        Assert.Equal(4, standIn.Machine(uuid).GetProperty("backupsDone")[0].GetProperty("status").GetInt32());
        var queued = Assert.Single(queue);
        Assert.Equal(14, queued.RotinaId);
        Assert.Equal(BackupClass.QuantidadeBackupFalha, queued.TentativasRestantes);

        // A routine already queued is not queued twice, and keeps its attempts.
        standIn.Post($"stub/machines/{uuid}/routines/14/due");
        BackupClass.ExecutarBackup(queue).Wait();
        Assert.Equal(queued, Assert.Single(queue));

        standIn.AddRoutine(uuid, 14, [root], automated: true, due: false);
        Assert.Equal(1, BackupClass.ExecutarBackupFalhas(queued.RotinaId, queued.RotinaNome).Result);
        Assert.Equal(1, standIn.Machine(uuid).GetProperty("backupsDone")[2].GetProperty("status").GetInt32());
    }

    [Fact]
    public void Retry_does_not_run_while_another_backup_cycle_is_running()
    {
        string uuid = standIn.PairNewMachine();
        standIn.AddRoutine(uuid, 16, [MakeTree()], automated: true);
        var reached = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        int held = 0;
        UseHookedClient(TimeSpan.FromSeconds(60), async (request, _) =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/16/paths") && Interlocked.Exchange(ref held, 1) == 0)
            {
                reached.SetResult();
                await release.Task;
            }
        });

        var cycle = BackupClass.ExecutarBackup(Queue());
        Assert.True(reached.Task.Wait(TimeSpan.FromSeconds(30)));
        var retry = BackupClass.ExecutarBackupFalhas(16, "Rotina 16");
        release.SetResult();
        cycle.Wait();

        Assert.Null(retry.Result);
        Assert.Equal(1, standIn.Machine(uuid).GetProperty("backupsDone").GetArrayLength());
    }
}
