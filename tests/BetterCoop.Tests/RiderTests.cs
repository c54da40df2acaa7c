using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using UnityEngine;

namespace BetterCoop.Tests;

public class RiderTests : PluginTest
{
    /// <summary>On the island in a pair with Scout 2 (actor 2), the local player in the role asked for.</summary>
    private (Character me, Character partner) Paired(string role, string more = "")
    {
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"), $"[Pair]\nRole Preference = {role}\n{more}");
        var kiosk = Start(others: 1);
        kiosk.LoadIslandMaster();
        var characters = Host.SpawnCharacters();
        Host.Run(1f);
        Assert.Contains(role == "Rider" ? "Scout 2 carries Scout 1." : "Scout 1 carries Scout 2.", Log);
        // The remote carrier picks up the local rider, as its machine would.
        if (role == "Rider") Photon.Pun.StandIn.ReceiveRpc(2, characters[1].photonView.ViewID, "RPCA_StartCarry", characters[0].photonView);
        return (characters[0], characters[1]);
    }

    private static RiderActions LastSent(int code = 185) =>
        RiderActions.TryDecode(Photon.Pun.StandIn.Sent.Last(s => s.Event.Code == code).Event.CustomData, out var actions) ? actions : null;

    [Fact]
    public void The_carriers_body_plays_the_riders_aim_use_and_scroll_and_keeps_its_own_walking()
    {
        var (me, rider) = Paired("Carrier");
        me.input.lookInput = new Vector2(10f, 0f);
        me.input.movementInput = new Vector2(0f, 1f);
        me.input.scrollInput = 1f;
        CharacterInput.action_usePrimary.Press(true);
        Host.Run(0.2f);
        Assert.False(me.input.usePrimaryIsPressed);
        Assert.Equal(Vector2.zero, me.data.lookValues);

        var start = me.transform.position;
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, Yaw = 30f, Pitch = 100f, ScrollTotal = 5f }.Encode());
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 2, Yaw = 30f, Pitch = 100f, ScrollTotal = 7f, Primary = new ButtonCounters(true, 1, 0) }.Encode());
        Host.Run(Host.Frame);

        Assert.True(me.input.usePrimaryWasPressed && me.input.usePrimaryIsPressed);
        Assert.Equal(2f, me.input.scrollInput);
        Assert.Equal(new Vector2(30f, 85f), me.data.lookValues);
        Assert.NotEqual(start, me.transform.position);

        // A non-finite aim, a short payload and a stranger's snapshot are refused.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 3, Yaw = float.NaN, Pitch = 0f }.Encode());
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new byte[5]);
        Photon.Pun.StandIn.ReceiveEvent(3, 185, new RiderActions { Sequence = 4, Yaw = -40f, Pitch = 0f }.Encode());
        Host.Run(0.5f);
        Assert.Equal(new Vector2(30f, 85f), me.data.lookValues);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_riders_aim_and_use_go_to_the_carrier_and_its_own_body_does_nothing()
    {
        var (me, carrier) = Paired("Rider");
        me.input.lookInput = new Vector2(2f, 0f);
        me.input.movementInput = new Vector2(0f, 1f);
        CharacterInput.action_usePrimary.Press(true);
        CharacterInput.hotbarActions[1].Press(true);
        Host.Run(0.2f);

        var sent = Photon.Pun.StandIn.Sent.Last(s => s.Event.Code == 185);
        Assert.Equal(new[] { 2 }, sent.Options.TargetActors);
        var actions = LastSent();
        Assert.Equal(new ButtonCounters(true, 1, 0), actions.Primary);
        Assert.Equal(me.data.lookValues.x, actions.Yaw);
        Assert.True(actions.Yaw > 0f);
        Assert.False(me.input.usePrimaryIsPressed);
        Assert.Equal(Vector2.zero, me.input.movementInput);
        Assert.False(me.refs.items.currentSelectedSlot.IsSome);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }
}
