using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TerminalLoadouts;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public sealed class JobTests : GameTest {
    /// <summary>
    /// Reads and parses the file again on every access, so each use sees the latest save; if the
    /// key is missing, the indexing that follows throws.
    /// </summary>
    JToken Slots => JObject.Parse(File.ReadAllText(JsonPath))["Loadouts"]!;

    /// <summary>
    /// Checks the ready message on a clean start, then restarts against a file that is not valid
    /// JSON: saving is switched off, and the file must come back byte for byte unchanged, which
    /// shows that nothing was written over it.
    /// </summary>
    [Fact]
    public void LoadsAndStaysReadOnlyOnABrokenFile() {
        Start();
        Assert.Contains("Terminal Loadouts 1.1.4 ready.", Log.ToString());
        Game.Dispose();
        // CreateDirectory does nothing when the folder already exists, so this works whether or
        // not the first run wrote it.
        Directory.CreateDirectory(Path.GetDirectoryName(JsonPath)!);
        File.WriteAllText(JsonPath, "{ broken");
        Start();
        Assert.Contains("read-only until loadouts.json is fixed", Log.ToString());
        var screen = Run("click LOADOUTS", "click SAVE CURRENT");
        Assert.Contains("Loadouts are read-only until loadouts.json is fixed", screen);
        Assert.Contains("[SAVE CURRENT] (off)", screen);
        Assert.Equal("{ broken", File.ReadAllText(JsonPath));
    }

    /// <summary>
    /// Calls TurnOn a second time on the start-room shop and then turns on a second terminal under
    /// another root; Assert.Single requires exactly one LoadoutsButton across every loaded object,
    /// and it must sit under the start-room shop.
    /// </summary>
    [Fact]
    public void AttachesOnceBelowArmsOnlyInTheStartRoom() {
        Start();
        Game.Shop.TurnOn();
        var other = StandInGame.BuildTerminal(new GameObject("Level").transform);
        Game.Frames(1);
        other.TurnOn();
        var entries = Resources.FindObjectsOfTypeAll<Button>().Where(b => b.name == "LoadoutsButton").ToList();
        var entry = Assert.Single(entries);
        var arms = entry.transform.parent.GetChild(entry.transform.GetSiblingIndex() - 1);
        Assert.Equal("ArmButton", arms.name);
        // ARMS is the sixth category at -35 * 5 = -175, so the entry is expected at -207.5.
        Assert.Equal(((RectTransform)arms).anchoredPosition.y - 32.5f, ((RectTransform)entry.transform).anchoredPosition.y);
        Assert.True(entry.transform.IsChildOf(Game.Shop.transform));
    }

    /// <summary>
    /// An "(off)" entry button means the page is open, and {rev0} is the revolver panel's icon, so
    /// its absence shows the category panel is hidden. Clicking SHOTGUN must reverse all three.
    /// </summary>
    [Fact]
    public void OpensThePageAndAnotherButtonHidesIt() {
        Start();
        var screen = Run("click LOADOUTS");
        Assert.Contains("[LOADOUTS] (off)", screen);
        Assert.Contains("SLOTS 1–5 / 20", screen);
        Assert.DoesNotContain("{rev0}", screen);
        screen = Run("click SHOTGUN");
        Assert.DoesNotContain("SLOTS 1–5 / 20", screen);
        Assert.Contains("{sho0}", screen);
        Assert.DoesNotContain("[LOADOUTS] (off)", screen);
    }

    /// <summary>
    /// Five rows per page of twenty: row 3 becomes row 8 after one page forward, and after &gt;,
    /// &gt; and &lt; it is on page three at row 13.
    /// </summary>
    [Fact]
    public void PagingKeepsTheRowPosition() {
        Start();
        var screen = Run("click LOADOUTS", "click 3.", "click >");
        Assert.Contains("[> 8. Empty]", screen);
        Assert.Contains("SLOTS 6–10 / 20", screen);
        screen = Run("click >", "click >", "click <");
        Assert.Contains("[> 13. Empty]", screen);
        Assert.Contains("SLOTS 11–15 / 20", screen);
    }

    /// <summary>
    /// SAVE CURRENT fills slot 0 with the default name. Equipment index 4 follows the test's change
    /// to weapon.sho1: it stays 0 while the overwrite question is open and becomes 1 only after
    /// CONFIRM. The "forced on" command sets a ForcedLoadout on both GunSetter and FistControl.
    /// </summary>
    [Fact]
    public void SavesThenOffersOverwriteAndIsUnavailableWhenForced() {
        Start();
        var screen = Run("click LOADOUTS", "click SAVE CURRENT");
        Assert.Contains("[SAVED] (off)", screen);
        Assert.Equal("Loadout 1", (string?)Slots[0]!["Name"]);
        screen = Run("pref weapon.sho1 1", "click OVERWRITE");
        Assert.Contains("Overwrite Loadout 1 with your current setup?", screen);
        Assert.Equal(0, (int)Slots[0]!["Equipment"]![4]!);
        screen = Run("click CONFIRM");
        Assert.Contains("[SAVED] (off)", screen);
        Assert.Equal(1, (int)Slots[0]!["Equipment"]![4]!);
        Assert.Contains("[UNAVAILABLE] (off)", Run("forced on"));
    }

    /// <summary>
    /// Each expected part is located in the text after the SAVED CYCLE ORDER heading; none may be
    /// missing, and their positions must already be in ascending order, so the preview lists them
    /// exactly in this sequence.
    /// </summary>
    [Fact]
    public void PreviewShowsTheSavedCycleOrderAndAlternates() {
        Start();
        var screen = Run("pref weapon.rev2 2", "pref weapon.rev.order 120", "pref weapon.arm2 1", "click LOADOUTS", "click SAVE CURRENT");
        var preview = screen[screen.IndexOf("SAVED CYCLE ORDER")..];
        var order = new[] { "{rev2 alt}", "ALT", "{rev1}", "{rev0}", "SHOT", "{arm0}", "{arm1}", "{arm2}" }.Select(part => preview.IndexOf(part)).ToList();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.OrderBy(i => i), order);
    }

    /// <summary>
    /// Saves with rev2 on and order 201, then switches to slot 2 directly and changes three things
    /// before APPLY. The prefs afterwards show rev2 and the order restored, nai1 reset to its saved
    /// 0, and rev1 left at 0 because its gear is locked even though it was saved on; the weapon
    /// stays sho0 in slot 2. With a forced loadout APPLY changes nothing, so nai1 keeps the 1 set
    /// just before.
    /// </summary>
    [Fact]
    public void AppliesTheSavedSetupLeavingLockedGearOff() {
        Start();
        Run("pref weapon.rev2 1", "pref weapon.rev.order 201", "click LOADOUTS", "click SAVE CURRENT");
        GunControl.Instance.SwitchWeapon(2, 0, false, false, false);
        var screen = Run("pref weapon.rev2 0", "pref weapon.nai1 1", "gear rev1 0", "click APPLY");
        Assert.Contains("Applied Loadout 1. Locked, left off: REV1.", screen);
        Assert.Contains("weapon: sho0 (slot 2)", screen);
        var prefs = Game.Run("prefs");
        Assert.Contains("weapon.rev2 = 1", prefs);
        Assert.Contains("weapon.rev1 = 0", prefs);
        Assert.Contains("weapon.nai1 = 0", prefs);
        Assert.Contains("weapon.rev.order = 201", prefs);
        screen = Run("pref weapon.nai1 1", "forced on", "click APPLY");
        Assert.Contains("This level forces a loadout; nothing was applied.", screen);
        Assert.Contains("weapon.nai1 = 1", Game.Run("prefs"));
    }

    /// <summary>
    /// After trimming the line, "type  Fast set " passes " Fast set" with a leading space, and the
    /// saved name is "Fast set". Escape closes the dialog without keeping "Other", and a name of
    /// spaces reaches the field as an empty string, which is refused while the old name stays in
    /// the file.
    /// </summary>
    [Fact]
    public void RenamesWithEnterAndIgnoresEscapeAndEmptyNames() {
        Start();
        var screen = Run("click LOADOUTS", "click SAVE CURRENT", "click RENAME");
        Assert.Contains("<Name: Loadout 1>", screen);
        Run("type  Fast set ", "enter");
        Assert.Equal("Fast set", (string?)Slots[0]!["Name"]);
        screen = Run("click RENAME", "type Other", "escape");
        Assert.DoesNotContain("RENAME LOADOUT", screen);
        Assert.Contains("[> 1. Fast set]", screen);
        screen = Run("click RENAME", "type    ", "enter");
        Assert.Contains("Enter a name for the loadout.", screen);
        Assert.Equal("Fast set", (string?)Slots[0]!["Name"]);
    }

    /// <summary>
    /// CANCEL must leave the slot intact; after CONFIRM, slot 0 in the file is a JSON null rather
    /// than an emptied object.
    /// </summary>
    [Fact]
    public void DeletesOnlyOnConfirm() {
        Start();
        var screen = Run("click LOADOUTS", "click SAVE CURRENT", "click DELETE");
        Assert.Contains("Delete Loadout 1?", screen);
        Assert.Contains("[> 1. Loadout 1]", Run("click CANCEL"));
        screen = Run("click DELETE", "click CONFIRM");
        Assert.Contains("[> 1. Empty]", screen);
        Assert.Contains("Slot 1 cleared.", screen);
        Assert.Equal(JTokenType.Null, Slots[0]!.Type);
    }

    /// <summary>
    /// Row 5 is coloured 112233 through the hex field, then DOWN moves it to slot 6, which is the
    /// first row of the next page. In the file, index 4 becomes null while index 5 takes both the
    /// name and the colour. After UP the slot and its colour go back, so row 6 on the next page
    /// shows as empty with 28D9E8 instead of 112233.
    /// </summary>
    [Fact]
    public void MovesTheSlotWithItsColour() {
        Start();
        Run("click LOADOUTS", "click 5.", "click SAVE CURRENT", "click SLOT COLOR", "click Hex", "type #112233", "click SAVE");
        var screen = Run("click DOWN");
        Assert.Contains("[> 6. Loadout 5] #FFFFFF", screen);
        Assert.Contains("SLOTS 6–10 / 20", screen);
        var json = JObject.Parse(File.ReadAllText(JsonPath));
        Assert.Equal(JTokenType.Null, json["Loadouts"]![4]!.Type);
        Assert.Equal("Loadout 5", (string?)json["Loadouts"]![5]!["Name"]);
        Assert.Equal("112233", (string?)json["Colors"]![5]);
        Assert.Contains("[> 5. Loadout 5]", Run("click UP"));
        Assert.Contains("[6. Empty] #28D9E8", Run("click >"));
    }

    [Fact]
    public void ChoosesASlotColourFromPaletteSlidersOrHex() {
        Start();
        Run("click LOADOUTS", "click SLOT COLOR");
        // Palette buttons have empty names; the fourth one found is pressed directly, and the hex
        // field must then show the fourth palette entry.
        Resources.FindObjectsOfTypeAll<Button>().Where(b => b.name == "").ElementAt(3).onClick.Invoke();
        Assert.Contains($"<Hex: #{TerminalLoadouts.Core.Catalog.Palette[3]}>", Run());
        // The value setter raises onValueChanged only when the clamped value changes; afterwards
        // the hex must begin with FF.
        Resources.FindObjectsOfTypeAll<Slider>().First().value = 255;
        Assert.Matches("<Hex: #FF[0-9A-F]{4}>", Run());
        // "#12" is too short, so SAVE is switched off and the hint is shown; "#abcdef" is then
        // accepted and stored in upper case.
        var screen = Run("click Hex", "type #12");
        Assert.Contains("[SAVE] (off)", screen);
        Assert.Contains("Use six hex digits, for example #28D9E8.", screen);
        screen = Run("type #abcdef", "click SAVE");
        Assert.Contains("Slot 1 color saved.", screen);
        Assert.Equal("ABCDEF", (string?)JObject.Parse(File.ReadAllText(JsonPath))["Colors"]![0]);
    }

    /// <summary>
    /// Six of the seven actions are enabled when the game is built. While the rename dialog is
    /// open, every action is off, the game's event system is disabled, the dialog's state key is
    /// pushed, and the cursor is freed; five extra frames must leave the pointer and selector
    /// counts unchanged. The gamepad east button closes the dialog and restores all of it, and
    /// pausing closes an open colour dialog.
    /// </summary>
    [Fact]
    public void DialogHoldsGameInputUntilItCloses() {
        Start();
        var before = Run("click LOADOUTS", "click SAVE CURRENT");
        Assert.Contains("gameplay actions enabled: 6 of 7", before);
        var pointer = Resources.FindObjectsOfTypeAll<ControllerPointer>().Single();
        var selector = Resources.FindObjectsOfTypeAll<GamepadObjectSelector>().Single();
        var open = Run("click RENAME");
        int pointerUpdates = pointer.updates, selectorUpdates = selector.updates;
        Assert.Contains("gameplay actions enabled: 0 of 7", open);
        Assert.Contains("game event system: disabled", open);
        Assert.Contains("game states: local.terminal-loadouts.dialog", open);
        Assert.Contains("cursor: None, visible", open);
        Game.Frames(5);
        Assert.Equal((pointerUpdates, selectorUpdates), (pointer.updates, selector.updates));
        var closed = Run("east");
        Assert.DoesNotContain("RENAME LOADOUT", closed);
        Assert.Contains("gameplay actions enabled: 6 of 7", closed);
        Assert.Contains("game event system: enabled, current", closed);
        Assert.Contains("cursor: Locked, hidden", closed);
        Assert.True(pointer.updates > pointerUpdates && selector.updates > selectorUpdates);
        Assert.DoesNotContain("RENAME LOADOUT", Run("click SLOT COLOR", "pause"));
    }

    /// <summary>
    /// The first part saves and applies with the launcher loaded: mode 0 is written as [true,
    /// false, false], and APPLY switches it back on after it was turned off. Start then restarts
    /// without the launcher against the same config folder, so the saved slot is still there.
    /// Overwriting it while the launcher is missing stores the new nai1 at Equipment index 7 and
    /// keeps the saved modes unchanged.
    /// </summary>
    [Fact]
    public void KeepsGrenadeModesWithAndWithoutTheLauncher() {
        Start(typeof(GrenadeLauncherPlugin));
        var launcher = (GrenadeLauncherPlugin)BepInEx.Bootstrap.Chainloader.PluginInfos[GrenadeLauncherPlugin.Id].Instance;
        launcher.SetGrenadeModeEnabled(0, true);
        Assert.Contains("GL", Run("click LOADOUTS", "click SAVE CURRENT"));
        Assert.Equal(new[] { true, false, false }, Slots[0]!["GrenadeLauncherModes"]!.Select(m => (bool)m));
        launcher.SetGrenadeModeEnabled(0, false);
        Assert.Contains("grenade modes: on off off", Run("click APPLY"));
        Start();
        var screen = Run("click LOADOUTS");
        Assert.Contains("GL missing: uses standard rockets. Saved GL choices kept.", screen);
        Assert.Contains("GL!", screen);
        screen = Run("pref weapon.nai1 1", "click OVERWRITE");
        Assert.Contains("Saved grenade choices will be kept while the mod is missing.", screen);
        Run("click CONFIRM");
        Assert.Equal(1, (int)Slots[0]!["Equipment"]![7]!);
        Assert.Equal(new[] { true, false, false }, Slots[0]!["GrenadeLauncherModes"]!.Select(m => (bool)m));
    }

    /// <summary>
    /// NewMovementUpdatePatch.Moves is static and is never reset between tests, so only changes are
    /// compared: none while the rename dialog is open, some after escape. After Unload, the
    /// BrutalV1 postfix must still be the single one on NewMovement.Update, under its own owner and
    /// method.
    /// </summary>
    [Fact]
    public void BrutalV1MovementPausesDuringDialogs() {
        Start(typeof(BrutalV1Plugin));
        Assert.Contains("BrutalV1 movement guard enabled for loadout dialogs.", Log.ToString());
        Run("click LOADOUTS", "click SAVE CURRENT");
        int moves = NewMovementUpdatePatch.Moves;
        Run("click RENAME");
        Assert.Equal(moves, NewMovementUpdatePatch.Moves);
        Run("escape");
        Assert.True(NewMovementUpdatePatch.Moves > moves);
        Game.Unload();
        var postfix = Assert.Single(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(NewMovement), "Update"))!.Postfixes);
        Assert.Equal(BrutalV1Plugin.Id, postfix.owner);
        Assert.Equal(nameof(NewMovementUpdatePatch.Postfix), postfix.PatchMethod.Name);
    }

    /// <summary>
    /// After unloading, the entry is gone, the six categories are back at 0, -35 through -175, each
    /// ShopButton again hides exactly the other five panels, no patch owned by the plug-in's id
    /// remains, and no TerminalMarker objects are left.
    /// </summary>
    [Fact]
    public void UnloadingPutsTheTerminalBack() {
        Start();
        Run("click LOADOUTS");
        Game.Unload();
        Game.Frames(1);
        Assert.DoesNotContain("LOADOUTS", Game.Show());
        var categories = Game.Shop.GetComponentsInChildren<ShopCategory>(true);
        Assert.Equal(Enumerable.Range(0, 6).Select(i => -35f * i), categories.Select(c => ((RectTransform)c.transform).anchoredPosition.y));
        Assert.All(Game.Shop.GetComponentsInChildren<ShopButton>(true), b => Assert.Equal(5, b.toDeactivate.Length));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method)!.Owners.Contains(Plugin.Id));
        Assert.Empty(Resources.FindObjectsOfTypeAll<TerminalMarker>());
    }
}
