/*
 * Checks how the plugin behaves at startup through the PluginTest base: it loads and patches
 * normally, stays off next to a conflicting plugin, rolls back when a patch cannot apply, follows
 * the verbose-log setting, and reports a repeated failure only once. Each test arranges the game
 * or the config first and then calls Start(), because Start() is the point where those conditions
 * are read. The checks after Start() look at three things: the shared Log, Api.Enabled, and the
 * methods Harmony has patched.
 */
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BetterCoop.Ui;
using HarmonyLib;
using UnityEngine;

namespace BetterCoop.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void Loads_patches_and_runs_its_components()
    {
        Start();

        Assert.Contains("BetterCoop 0.7.1 loaded.", Log);
        Assert.True(Api.Enabled);
        // Passes when at least one patched method is declared on Character.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Character));
        // Single also proves that exactly one GameObject carries this name.
        var runtime = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == nameof(BetterCoop));
        Assert.Equal(15, runtime.GetComponents<MonoBehaviour>().Length);
        string config = File.ReadAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"));
        // A setting line has the form "Name = value" and does not start with '#'. Counting those
        // lines gives the number of settings written out, fourteen here.
        Assert.Equal(14, config.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith('#')));
        // The config comment is the English entry with min and max filled in, so it must match the
        // text that Strings.English produces.
        Assert.Contains("# " + Strings.English("config.timedShuffleInterval", ("min", 1), ("max", 60)), config);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Beside_Coop_Mod_nothing_is_patched_and_the_log_says_so()
    {
        // The plugin id is registered before Start(), so the startup check already sees the other
        // plugin.
        Chainloader.PluginInfos["com.peak.coopmod"] = new BepInEx.PluginInfo();
        Start();
        Host.Run(3f);

        // Checks every patched method, not only those on Character, so that no patch owned by this
        // plugin remains anywhere.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("com.example.bettercoop"));
        Assert.False(Api.Enabled);
        Assert.Contains("Co-op Mod (com.peak.coopmod) is also loaded", Log);
        Assert.Contains(Strings.ModDisabledByCoopMod, Object.FindAnyObjectByType<PlayerConnectionLog>().text.text);
    }

    [Fact]
    public void A_patch_that_fails_leaves_no_patch_behind_and_the_game_runs_on()
    {
        // As after a game update: BackpackWheel.Update no longer reads the interact key.
        new Harmony("game.update").Patch(AccessTools.Method(typeof(BackpackWheel), "Update"),
            transpiler: new HarmonyMethod(typeof(StartTests), nameof(WithoutInteract)) { priority = Priority.First });
        Start();
        Host.SpawnCharacters();
        Host.Run(3f);

        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("com.example.bettercoop"));
        Assert.False(Api.Enabled);
        Assert.Contains("Patching failed", Log);
        Assert.Contains(Strings.ModDisabled, Object.FindAnyObjectByType<PlayerConnectionLog>().text.text);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>
    /// Transpiler that turns every read of CharacterInput.interactIsPressed into Pop, which drops
    /// the instance the field load would have used, followed by Ldc_I4_0, a constant false.
    /// MoveLabelsFrom keeps branch targets on the replacement code. Priority.First makes it run
    /// before other transpilers.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> WithoutInteract(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
        instructions.SelectMany(i => i.LoadsField(AccessTools.Field(typeof(CharacterInput), nameof(CharacterInput.interactIsPressed)))
            ? new[] { new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(i), new CodeInstruction(OpCodes.Ldc_I4_0) }
            : new[] { i });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Verbose_lines_follow_the_setting(bool verbose)
    {
        // The file holds only the Verbose Log key, lower-cased to true or false, and it is written
        // before Start() reads the config.
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"),
            $"[Debug]\nVerbose Log = {verbose.ToString().ToLowerInvariant()}\n");
        Start();

        Assert.Equal(verbose, Log.Contains("Stamped the room with protocol 4"));
    }

    [Fact]
    public void Guard_reports_a_repeated_failure_once()
    {
        Start();
        // Five reports from the same site with the same message.
        for (int i = 0; i < 5; i++) Guard.Report("Site", new System.InvalidOperationException("again"));

        // Exactly one log line may mention the failure.
        Assert.Single(Log.Split('\n'), line => line.Contains("Site failed"));
    }
}
