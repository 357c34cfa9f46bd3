using System.Net.Http.Headers;
using BriveVo.Classes;
using Xunit;

namespace BriveVo.Tests;

/// <summary>The Update-First gate (Config.CheckUpdate) against the stand-in's update offer.</summary>
[Collection("agent")]
public class UpdateTests(StandIn standIn)
{
    [Fact]
    public void Offered_update_is_downloaded_and_applied_by_script_and_the_gate_stays_closed()
    {
        standIn.PairNewMachine();
        string oldRoot = Config.Root;
        // A scratch root holds the downloaded binary and the marker, and the finally block
        // restores the old root.
        Config.Root = Directory.CreateTempSubdirectory("brivevo-update-").FullName;
        string marker = Path.Combine(Config.Root, "started-with.txt");
        // The offered binary is a shell script that writes its arguments to the marker, so the
        // test can see how the agent launched it.
        string newBinary = $"#!/bin/sh\necho \"$@\" > '{marker}'\n";
        try
        {
            var body = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(newBinary));
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            Assert.True(standIn.Http.PostAsync("stub/update?numero=99.0.0", body).Result.IsSuccessStatusCode);

            Assert.False(Config.CheckUpdate().Result);
            Assert.False(Config.IsUpdateGateOpen);

            StandIn.WaitUntil(() => File.Exists(marker), 30);
            Assert.Equal("--service", File.ReadAllText(marker).Trim());
            Assert.Equal(newBinary, File.ReadAllText(Path.Combine(Config.Root, "brivevo")));
        }
        finally
        {
            // Withdrawing the offer keeps later tests in the collection from seeing an update.
            standIn.Http.DeleteAsync("stub/update").Wait();
            Config.Root = oldRoot;
        }
    }

    [Fact]
    public void Without_an_offer_the_gate_opens()
    {
        standIn.PairNewMachine();
        Config.IsUpdateGateOpen = false;
        // Aviso is set beforehand so the last assertion can show the check leaves the status as it
        // was.
        AgentStateManager.CurrentStatus = StatusTypes.Aviso;

        Assert.True(Config.CheckUpdate().Result);
        Assert.True(Config.IsUpdateGateOpen);
        // The status before the check comes back; the contingency path (API failure) sets Rodando.
        Assert.Equal(StatusTypes.Aviso, AgentStateManager.CurrentStatus);
    }
}
