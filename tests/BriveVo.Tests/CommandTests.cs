using System.Text.RegularExpressions;
using BriveVo.Classes;
using BriveVo.Classes.Platform;
using Xunit;

namespace BriveVo.Tests;

/// <summary>The commands of Program.Main, run the way their users run them.</summary>
[Collection("agent")]
public class CommandTests(StandIn standIn)
{
    [Fact]
    public void Version_and_help_print_without_an_agent()
    {
        var version = StandIn.RunMain("--version");
        Assert.Equal(0, version.Code);
        Assert.Matches(@"BriveVo v\S+ \(Producao\)", version.Output);

        var help = StandIn.RunMain("--help");
        Assert.Equal(0, help.Code);
        foreach (var command in new[] { "--enroll", "--pair", "--service", "--console", "--install-service", "--uninstall-service", "--status", "--logs" })
            Assert.Contains(command, help.Output);
    }

    [Fact]
    public void Enroll_with_a_registered_key_saves_a_private_vault()
    {
        standIn.ResetAgent();
        standIn.Post("stub/enrollment-keys", new { key = "vsf_tok_registeredkey01" });

        using var agent = StandIn.StartAgent("--enroll vsf_tok_registeredkey01 servidor-teste");
        Assert.Equal(0, agent.WaitForExit());

        string uuid = Regex.Match(agent.Output, @"UUID vinculado: (\S+)").Groups[1].Value;
        Assert.NotEmpty(uuid);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(MachineIdentityStore.VaultFilePath));
        var vault = MachineIdentityStore.Load();
        Assert.Equal(uuid, vault.MachineUuid);
        Assert.StartsWith("vsf_sec_", vault.MachineSecret);
        Assert.True(standIn.Machine(uuid).GetProperty("paired").GetBoolean());
    }

    [Fact]
    public void Enroll_without_a_key_or_with_a_refused_key_exits_1()
    {
        standIn.ResetAgent();
        var noKey = StandIn.RunMain("--enroll");
        Assert.Equal(1, noKey.Code);
        Assert.Contains("Uso: brivevo --enroll", noKey.Output);

        var refused = StandIn.RunMain("--enroll", "vsf_tok_neverregistered");
        Assert.Equal(1, refused.Code);
        Assert.Contains("ERRO: Chave de instalação inválida", refused.Output);
        Assert.False(File.Exists(MachineIdentityStore.VaultFilePath));

        // An accepted key whose vault cannot be written (a folder stands at its path) is no pairing.
        standIn.Post("stub/enrollment-keys", new { key = "vsf_tok_unwritablevault01" });
        Directory.CreateDirectory(MachineIdentityStore.VaultFilePath);
        try
        {
            var unsaved = StandIn.RunMain("--enroll", "vsf_tok_unwritablevault01");
            Assert.Equal(1, unsaved.Code);
            Assert.Contains("ERRO: Não foi possível salvar o cofre", unsaved.Output);
        }
        finally
        {
            Directory.Delete(MachineIdentityStore.VaultFilePath);
        }
    }

    private static (string Code, string Pin) ReadPairingCode(AgentProcess agent)
    {
        agent.WaitForOutput("PIN de Confirmação:", 30);
        return (Regex.Match(agent.Output, @"Código no Portal:\s+(\S+)").Groups[1].Value,
                Regex.Match(agent.Output, @"PIN de Confirmação:\s+(\S+)").Groups[1].Value);
    }

    [Fact]
    public void Pair_saves_the_vault_once_the_portal_authorizes_code_and_pin()
    {
        standIn.ResetAgent();
        using var agent = StandIn.StartAgent("--pair");
        var (code, pin) = ReadPairingCode(agent);
        Assert.Matches(@"^VS-\w{3}-\w{3}$", code);

        Assert.True(standIn.Post("stub/pairing/authorize", new { code, pin }).IsSuccessStatusCode);

        Assert.Equal(0, agent.WaitForExit(20));
        Assert.Contains("pareada e autenticada com sucesso", agent.Output);
        Assert.True(MachineIdentityStore.HasValidIdentity());
    }

    [Fact]
    public void Pair_ends_with_exit_1_when_the_portal_blocks_the_session()
    {
        standIn.ResetAgent();
        using var agent = StandIn.StartAgent("--pair");
        var (code, _) = ReadPairingCode(agent);
        Assert.True(standIn.Post("stub/pairing/block", new { code }).IsSuccessStatusCode);

        Assert.Equal(1, agent.WaitForExit(20));
        Assert.Contains("Sessão encerrada com status: Blocked", agent.Output);
        Assert.False(File.Exists(MachineIdentityStore.VaultFilePath));
    }

    [Fact]
    public void Console_runs_until_ctrl_c_then_stops_in_order_and_prunes_old_logs()
    {
        standIn.PairNewMachine();
        string logDir = PlatformProvider.Current.GetLogsDirectory();
        Directory.CreateDirectory(logDir);
        string oldLog = Path.Combine(logDir, "zaltato_20200101.log");
        string recentLog = Path.Combine(logDir, "zaltato_19990101.log");
        File.WriteAllText(oldLog, "antigo");
        File.WriteAllText(recentLog, "recente");
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(recentLog, DateTime.Now.AddDays(-29));

        using var agent = StandIn.StartAgent("--console");
        agent.WaitForOutput("Update-First Gate liberado", 30);
        Assert.Equal(0, agent.Signal(2));

        Assert.Contains("[StopAsync] [1/5]", agent.Output);
        Assert.Contains("[StopAsync] [5/5]", agent.Output);
        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(recentLog));
        File.Delete(recentLog);
    }

    [Fact]
    public void Service_runs_headless_answers_status_and_stops_on_sigterm()
    {
        standIn.PairNewMachine();
        string uuid = App.Maquina_UUID;
        using var agent = StandIn.StartAgent("--service");
        agent.WaitForOutput("Update-First Gate liberado", 30);

        using (var status = StandIn.StartAgent("--status"))
        {
            Assert.Equal(0, status.WaitForExit());
            Assert.Contains($"Machine UUID: {uuid}", status.Output);
            Assert.Contains("Ativo (Cofre Local)", status.Output);
        }

        Assert.Equal(0, agent.Signal(15));
        for (int step = 1; step <= 5; step++)
        {
            if (step == 3) continue; // VSS cleanup runs on Windows only
            Assert.Contains($"[StopAsync] [{step}/5]", agent.Output);
        }
    }

    [Fact]
    public void Install_service_writes_the_systemd_unit_and_uninstall_removes_it()
    {
        const string unit = "/etc/systemd/system/brivevo.service";
        using (var install = StandIn.StartAgent("--install-service"))
            Assert.Equal(0, install.WaitForExit());

        string content = File.ReadAllText(unit);
        Assert.Contains($"ExecStart=\"{Path.Combine(AppContext.BaseDirectory, "brivevo")}\" --service", content);
        Assert.Contains("Type=notify", content);

        using (var uninstall = StandIn.StartAgent("--uninstall-service"))
            Assert.Equal(0, uninstall.WaitForExit());
        Assert.False(File.Exists(unit));
    }

    [Fact]
    public void Status_reports_the_running_agent_over_ipc_and_exit_1_without_one()
    {
        string uuid = standIn.PairNewMachine();
        using (standIn.StartService())
        {
            // Asked until it shows: --status takes the first line the pipe sends, which may be a log event.
            var status = (Code: 1, Output: "");
            StandIn.WaitUntil(() => (status = StandIn.RunMain("--status")).Output.Contains($"Machine UUID: {uuid}"), 30);
            Assert.Equal(0, status.Code);
        }

        var none = StandIn.RunMain("--status");
        Assert.Equal(1, none.Code);
        Assert.Contains("Agente não está em execução", none.Output);
    }

    [Fact]
    public void Logs_builds_the_html_report_from_the_log_file_with_secrets_masked()
    {
        HelperClass.Log("TesteRelatorio", "Conexão com password=Segredo123 e chave vsf_tok_abcdef1234567890");
        HelperClass.Log("TesteRelatorio", "Authorization: Bearer eyJhbGciOiJIUzI1NiJ9.corpo.assinatura e {\"password\":\"SegredoJson456\"}");

        var result = StandIn.RunMain("--logs");
        Assert.Equal(0, result.Code);
        string path = Regex.Match(result.Output, @"gerado em: (\S+\.html)").Groups[1].Value;
        string html = File.ReadAllText(path);
        Assert.Contains("TesteRelatorio", html);
        Assert.Contains("***[MASCARADO]***", html);
        Assert.DoesNotContain("Segredo123", html);
        Assert.DoesNotContain("abcdef1234567890", html);
        Assert.DoesNotContain("eyJhbGciOiJIUzI1NiJ9", html);
        Assert.DoesNotContain("SegredoJson456", html);
    }
}
