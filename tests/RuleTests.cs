/*
 * Exercises loadout rules through the GameTest harness: ActionSuspension's disable and restore
 * bookkeeping is tested directly, while UI scenarios run as command strings through Start and Run
 * and are checked against screen text, the saved JSON file and prefs. Start comes before Run, and
 * it can take a plugin type registered under the grenade launcher's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TerminalLoadouts.Core;
using Xunit;

public sealed class RuleTests : GameTest {
    [Fact]
    public void ActionSuspensionRestoresOnlyWhatItDisabled() {
        var enabled = new HashSet<string> { "move", "jump", "fire" };
        var restored = new List<string>();
        // "look" is not enabled, so it is skipped. Restoring throws for every action except
        // "jump", yet Release must still try all three and gather both failures.
        var suspension = ActionSuspension<string>.Suspend(new[] { "move", "look", "jump", "fire" }, enabled.Contains, a => enabled.Remove(a),
            a => { restored.Add(a); if (a != "jump") throw new InvalidOperationException(a); });
        Assert.Empty(enabled);
        var failure = Assert.Throws<AggregateException>(suspension.Release);
        Assert.Equal(new[] { "move", "jump", "fire" }, restored);
        Assert.Equal(new[] { "move", "fire" }, failure.InnerExceptions.Select(e => e.Message));
        // A second Release restores nothing more, so the count stays at 3.
        suspension.Release();
        Assert.Equal(3, restored.Count);

        restored.Clear();
        // Disabling "jump" throws partway through Suspend, and the test expects both actions,
        // including the one that threw, to be restored before the exception escapes.
        Assert.Throws<InvalidOperationException>(() => ActionSuspension<string>.Suspend(new[] { "move", "jump" }, _ => true,
            a => { if (a == "jump") throw new InvalidOperationException(); }, restored.Add));
        Assert.Equal(new[] { "move", "jump" }, restored);
    }

    [Fact]
    public void AFailedWriteLeavesFileAndSlotsAsTheyWere() {
        Start();
        Run("click LOADOUTS", "click SAVE CURRENT");
        var saved = File.ReadAllText(JsonPath);
        // A directory at the .tmp path blocks the write, so the delete cannot persist and both the
        // slot and the file must stay unchanged.
        Directory.CreateDirectory(JsonPath + ".tmp");
        var screen = Run("click DELETE", "click CONFIRM");
        Assert.Contains("Could not save presets. Existing slots are unchanged; see the BepInEx log.", screen);
        Assert.Contains("[> 1. Loadout 1]", Run("click 1."));
        Assert.Equal(saved, File.ReadAllText(JsonPath));
    }

    [BepInPlugin(GrenadeLauncherPlugin.Id, "Old Grenade Launcher", "1.0.0")]
    sealed class OldLauncher : BaseUnityPlugin { }

    [BepInPlugin(GrenadeLauncherPlugin.Id, "Stubborn Grenade Launcher", "2.0.2")]
    sealed class StubbornLauncher : BaseUnityPlugin {
        public bool IsGrenadeModeEnabled(int mode) => false;
        /// <summary>
        /// Only mode index 2 fails, and its message calls it mode 3.
        /// </summary>
        public void SetGrenadeModeEnabled(int mode, bool enabled) { if (mode == 2) throw new InvalidOperationException("mode 3 is locked"); }
    }

    [Fact]
    public void GrenadeLauncherFaultsStopApply() {
        Start(typeof(StubbornLauncher));
        var screen = Run("click LOADOUTS", "click SAVE CURRENT", "click APPLY");
        Assert.Contains("Grenade Launcher selection failed: mode 3 is locked", screen);
        // OldLauncher has no mode methods, so Apply must refuse and leave the earlier pref as it
        // was.
        Start(typeof(OldLauncher));
        screen = Run("pref weapon.sho1 1", "click LOADOUTS", "click APPLY");
        Assert.Contains("This Grenade Launcher version is unsupported. Loadouts were not changed", screen);
        Assert.Contains("weapon.sho1 = 1", Game.Run("prefs"));
    }
}
