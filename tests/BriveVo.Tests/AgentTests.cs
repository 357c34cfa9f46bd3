using BriveVo.Classes;
using BriveVo.Classes.Service;
using Xunit;

namespace BriveVo.Tests;

/// <summary>The running agent's identity: start-up, silent bootstrap, late vault, revocation.</summary>
[Collection("agent")]
public class AgentTests(StandIn standIn)
{
    [Fact]
    public void Agent_without_identity_waits_for_pairing_and_picks_up_a_later_enrollment()
    {
        standIn.ResetAgent();
        standIn.Post("stub/enrollment-keys", new { key = "vsf_tok_latervault01" });
        using (standIn.StartService())
        {
            // Asked until it shows: --status takes the first line the pipe sends, which may be a log event.
            StandIn.WaitUntil(() => StandIn.RunMain("--status").Output.Contains("Aguardando pareamento"), 30);

            using (var enroll = StandIn.StartAgent("--enroll vsf_tok_latervault01"))
                Assert.Equal(0, enroll.WaitForExit());

            string status = "";
            StandIn.WaitUntil(() => (status = StandIn.RunMain("--status").Output).Contains("Agente rodando"), 30);
            Assert.Contains("Ativo (Cofre Local)", status);
        }
    }

    [Fact]
    public void Agent_bootstraps_silently_when_the_backend_knows_its_uuid()
    {
        standIn.ResetAgent();
        Config.SetaUUID();
        string uuid = App.Maquina_UUID;
        standIn.Post("stub/known-machines", new { uuid });

        using (standIn.StartService())
        {
            StandIn.WaitUntil(() => File.Exists(MachineIdentityStore.VaultFilePath), 30);
        }
        Assert.Equal(uuid, MachineIdentityStore.Load().MachineUuid);
        Assert.True(standIn.Machine(uuid).GetProperty("paired").GetBoolean());
        standIn.Post($"stub/machines/{uuid}/revoke");
    }

    [Fact]
    public void Revoked_machine_gets_401_clears_its_vault_and_waits_for_pairing()
    {
        string uuid = standIn.PairNewMachine();
        standIn.Post($"stub/machines/{uuid}/revoke");

        BackupClass.ExecutarBackup([]).Wait();

        Assert.False(File.Exists(MachineIdentityStore.VaultFilePath));
        Assert.True(MachineIdentityStore.IsRevokedOrUnpaired);
        Assert.Equal("Aguardando Pareamento", ZaltaToWindowsService.GetStatusDto().ConnectionMode);
    }
}
