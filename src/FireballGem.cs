/*
 * Hooks the gem items into another assembly's gem system through Harmony patches, each installed
 * by Plugin.Install under its own id. Registration runs once at once and again after each
 * GemItems.Make call. It re-registers the chisels, the support blank and every gem kind, and it
 * warns about each new failure message once. Initialize patches the item tooltip formatter, the
 * cutting window's Fill and the uncut-blank checks, and the flags it sets decide CanCut. Cut
 * checks the blank and the chosen gem, then Exchange puts the gem into the local player's
 * inventory and raises the inventory change notification.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimWeaponGems;
internal static class FireballGem
{
    internal const string Blank = "PT_GemUncutEffect";
    internal const string ChoiceId = "effect-fire";
    internal const string PrefabId = "VWG_GemActiveFire";
    private const string SupportBlank = "VWG_GemUncutSupport";
    /// <summary>
    /// Holds the last failure message for each id, so that an unchanged failure is not logged
    /// again.
    /// </summary>
    private static readonly Dictionary<string, string> RegistrationErrors = [];
    private static ManualLogSource? log;
    /// <summary>
    /// cutting blocks a nested Cut; notifyInventory is set only when the gem-cutting patch
    /// installs.
    /// </summary>
    private static bool installed, supportBlankReady, cutting; private static MethodInfo? notifyInventory;
    /// <summary>
    /// Ready needs both the cutting patch and a registered Fire gem.
    /// </summary>
    internal static bool Ready => installed && GemItemFactory.Registered(PrefabId) != null;
    internal static bool IsEffectBlank(ItemDrop.ItemData? item) => item?.m_dropPrefab?.name == Blank;
    internal static void InstallRegistration(ManualLogSource logger)
    {
        log = logger;
        // The Make postfix reruns RegisterPrefab each time the other assembly rebuilds its gem
        // items.
        Plugin.Install(log, "gem-prefabs", "gem, blank and chisel registration", delegate (Harmony harmony)
        {
            var make=Plugin.PovAssembly.GetType("PassiveTree.Gems.GemItems",true);
            harmony.Patch(Method(make,"Make",typeof(void)),postfix:Hook(nameof(RegisterPrefab)));
        });
        // The first registration runs here, so items that already exist are covered too.
        RegisterPrefab();
    }
    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        Plugin.Install(log,"gem-item-tooltip","gem inventory tooltips",delegate(Harmony harmony)
        {
            var itemData=typeof(ItemDrop.ItemData);
            var driver=Method(itemData,"GetTooltip",typeof(string),itemData,typeof(int),typeof(bool),
                typeof(float),typeof(int),typeof(bool));
            // The postfix reads the item as __0, which fits only the static formatter.
            if(!driver.IsStatic) throw new InvalidOperationException("Expected the native static ItemData tooltip formatter.");
            harmony.Patch(driver,postfix:Hook(nameof(DescribeGem)));
        });
        // installed is Install's result, so it is true only when the Fill prefix and the window
        // binding both succeed.
        installed = Plugin.Install(log, "gem-cutting", "VWG catalogue cutting", delegate (Harmony harmony)
        {
            var pov = Plugin.PovAssembly; notifyInventory = Method(typeof(Inventory), "Changed", typeof(void), typeof(bool), typeof(bool));
            var window = pov.GetType("PassiveTree.Gems.GemCutWindow", true); var fill = Method(window, "Fill", typeof(void), typeof(string));
            GemCuttingWindow.Bind(window);
            harmony.Patch(fill, prefix: new(typeof(GemCuttingWindow), nameof(GemCuttingWindow.BeforeFill)));
        });
        // Without the cutting patch, Fill still gets a prefix that blocks the custom blanks and
        // shows a message.
        if (!installed) Plugin.Install(log, "gem-cutting-unavailable", "unavailable VWG cutting guard",
            delegate (Harmony harmony)
        {
            var window = Plugin.PovAssembly.GetType("PassiveTree.Gems.GemCutWindow", true);
            harmony.Patch(Method(window, "Fill", typeof(void), typeof(string)), prefix: Hook(nameof(RejectUnavailableCut)));
        });
        // GemItems reads the VWG support blank as PoV's own support blank, so
        // PoV's cutting window offers the support catalogue for it.
        supportBlankReady = installed && Plugin.Install(log, "gem-support-blank",
            "Support blank cutting recognition", delegate (Harmony harmony)
        {
            var gems = Plugin.PovAssembly.GetType("PassiveTree.Gems.GemItems", true);
            foreach (var name in new[] { "IsUncut", "RoleOfUncut" })
            {
                var method = AccessTools.DeclaredMethod(gems, name, [typeof(string)])
                    ?? throw new MissingMethodException(gems.FullName, name);
                harmony.Patch(method, prefix: Hook(nameof(RecognizeSupportBlank)));
            }
        });
        if (installed) { RenameBlank(ObjectDB.instance); GemCuttingWindow.RegisterTestCommand(logger); }
    }
    private static MethodInfo Method(Type owner, string name,Type result, params Type[] parameters)
    {
        var method=AccessTools.DeclaredMethod(owner,name,parameters);
        // A failed lookup also fails this check, because a null method gives a null ReturnType.
        if(method?.ReturnType!=result) throw new MissingMethodException(owner.FullName,name);
        return method;
    }
    private static HarmonyMethod Hook(string name)=>
        new(AccessTools.DeclaredMethod(typeof(FireballGem),name)!);
    private static void RegisterPrefab()
    { var db = ObjectDB.instance; var scene = ZNetScene.instance;
      // A partial update must not erase already valid items from an open session.
      try { SocketChisel.Register(db, scene, log); } catch (Exception e) { WarnRegistration("socket chisels", e); }
      // Without an object database, only the chisels can be registered.
      if (db == null) return;
      try { MultipleProjectiles.Register(db, scene);} catch (Exception e) { WarnRegistration(SupportBlank, e); }
      foreach (var kind in SocketGemKinds.Definitions)
      { try { GemItemFactory.Register(db,scene,kind);
          // A success clears the stored message, so a later repeat of the same failure is logged
          // again.
          RegistrationErrors.Remove(kind.PrefabId); } catch (Exception e) { WarnRegistration(kind.PrefabId, e); } }
      RenameBlank(db); }
    private static void RenameBlank(ObjectDB db) { var shared = db?.GetItemPrefab(Blank)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
      // Editing the shared item data renames every instance of the blank and caps its quality at
      // the natural maximum.
      if (shared != null) { shared.m_name = "Uncut Skill Gem"; shared.m_maxQuality = GemProgression.NaturalMax; } }
    private static void WarnRegistration(string id, Exception error)
    {
        var message = error.GetBaseException().Message;
        // For example, the same message for one id logs once, and a different message logs again.
        if (!RegistrationErrors.TryGetValue(id, out var previous) || previous != message)
            log!.LogWarning($"VWG gem prefab registration failed for {id}: {message}");
        RegistrationErrors[id] = message;
    }
    /// <summary>Both gem blanks. The stable PoV effect blank cuts skill gems, the
    /// distinct uncut support blank cuts support gems.</summary>
    internal static bool IsCustomCut(string? blank)=>blank==Blank||blank==SupportBlank;
    internal static SocketGemKind CutKind(string blank)=>blank==Blank?SocketGemKind.ActiveSkill:SocketGemKind.Support;
    /// <summary>Only while the VWG gem it yields is registered: skill gems need the
    /// registered VWG active (Fire), support gems the registered VWG support
    /// (Multiple Projectiles).</summary>
    internal static bool CanCut(string? blank) => installed && (blank == Blank ? Ready : supportBlankReady && MultipleProjectiles.Ready);
    /// <summary>
    /// Harmony skips the original Fill when a prefix returns false; __0 is its first argument.
    /// </summary>
    private static bool RejectUnavailableCut(string __0)
    {
        if (!IsCustomCut(__0)) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "VWG gem cutting is unavailable.");
        return false;
    }
    /// <summary>See Initialize: the rename of the VWG support blank's reading.</summary>
    private static void RecognizeSupportBlank(ref string __0)
    { if (__0 == SupportBlank) __0 = "PT_GemUncutSupport"; }
    /// <summary>
    /// The postfix replaces the native tooltip. Named skill prefabs are checked first, then support
    /// kinds, then the generic spell text. Any other item keeps the native text.
    /// </summary>
    private static void DescribeGem(ItemDrop.ItemData? __0, ref string? __result)
    {
        var prefab=__0?.m_dropPrefab?.name;
        if(prefab==Blank||prefab==SupportBlank)
        { __result=$"Uncut {(prefab==Blank ? "Skill" : "Support")} Gem\nRank: {__0!.m_quality}\n\nCut into a gem of the same rank."; return; }
        if(prefab=="VWG_GemActiveToxicRain")
        { __result = ToxicRainAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveTornadoShot")
        { __result = TornadoShotAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveLightningArrow")
        { __result = LightningArrowAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveIceShot")
        { __result = IceShotAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActivePuncture")
        { __result = PunctureAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveViperStrike")
        { __result = ViperStrikeAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveFrostBlades")
        { __result = FrostBladesAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveLacerate")
        { __result = LacerateAttack.Describe(__0!.m_quality); return; }
        if(SpearLanceAttack.IsWeaponProjectile(prefab))
        { __result = SpearLanceAttack.Describe(prefab!, __0!.m_quality); return; }
        if(prefab=="VWG_GemActiveRapidAssault")
        { __result = RapidAssaultAttack.Describe(__0!.m_quality); return; }
        if(SocketGemKinds.TryGet(prefab!,out var kind)&&kind==SocketGemKind.Support)
        { __result = ExtraGems.SupportTooltip(prefab!, __0!.m_quality); return; }
        if(prefab=="VWG_GemActiveCleave")
        { __result = CleaveAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveCyclone")
        { __result = CycloneChannel.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveGroundSlam")
        { __result = GroundSlamAttack.Describe(__0!.m_quality); return; }
        if(prefab=="VWG_GemActiveJumpSlam")
        { __result = JumpSlamAttack.Describe(__0!.m_quality); return; }
        if(!ExtraGems.Active(prefab!)) return;
        // The quality is clamped to the gem's level range before the rank lookup.
        int lv=SocketGemKinds.Find(prefab!).ClampLevel(__0!.m_quality);
        var rank=SocketGemKinds.ActiveRank(prefab!,lv);
        var element=SocketGemKinds.Find(prefab!).Spell!.Element;
        __result=$"<color=orange>Active Skill Gem · {element}</color>\n\n"+
            $"Skill Level: <color=orange>{lv}</color>\n"+
            $"{element} Damage: <color=orange>{rank.Damage}</color>\n"+
            $"Eitr Cost: <color=orange>{rank.Cost}</color>";
    }
    /// <summary>
    /// Returns null on success and a message for the player otherwise.
    /// </summary>
    internal static string? Cut(ItemDrop.ItemData? blank, string id)
    {
        var blankPrefab = blank?.m_dropPrefab?.name;
        // A nested call is refused before any other check.
        if (cutting) return "A gem cut is already in progress.";
        var choiceKind=SocketGemKinds.Find(id)?.Kind;
        // The PoV effect blank yields one skill gem; the VWG support blank yields
        // one support gem — never a mix.
        if (!IsCustomCut(blankPrefab) || !CanCut(blankPrefab) ||
            choiceKind is not {} chosen || chosen != CutKind(blankPrefab!))
            return "Gem cutting is unavailable.";
        // The flag is set before try, and finally clears it after any return or exception.
        cutting = true;
        try
        {
            // The !player test catches a destroyed player object; a closed inventory window also
            // aborts the cut.
            if (Player.m_localPlayer is not { } player || !player || player.IsDead() || !InventoryGui.IsVisible()) return "The bag is no longer available.";
            return Exchange(player.GetInventory(), blank!, id);
        }
        catch (Exception e) { log!.LogWarning("VWG gem cutting failed: " + e.GetBaseException().Message); return "Gem cutting failed."; }
        finally { cutting = false; }
    }
    private static string? Exchange(Inventory inventory, ItemDrop.ItemData blank, string blankId)
    {
        var items = inventory?.GetAllItems(); var index = items?.IndexOf(blank) ?? -1;
        // The blank has to still be in this inventory's item list, with at least one in the stack.
        if (index < 0 || blank.m_stack < 1) return "The blank is no longer in the bag.";
        // The cut gem keeps the blank's rank.
        var result = GemItemFactory.Cut(blankId, blank.m_quality);
        if (result == null) return "The selected gem is unavailable.";
        // A single blank is swapped in place, keeping its list index and grid cell. From a larger
        // stack, one blank is consumed and the gem goes into the first empty cell, scanning row by
        // row.
        if (blank.m_stack == 1)
        { result.m_gridPos = blank.m_gridPos; items![index] = result; }
        else
        {
            bool added = false;
            // Place the gem in the first empty cell.
            for (int y = 0; y < inventory!.GetHeight() && !added; y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null)
                    { result.m_gridPos = new(x, y); items!.Add(result); blank.m_stack--; added = true; break; }
            // The stack is reduced only when a cell is found, so a full bag leaves the blank
            // untouched.
            if (!added) return "No room in the bag for the cut gem.";
        }
        // The inventory change is already made, so a failed notification is only logged and the
        // cut still counts as a success.
        try { notifyInventory!.Invoke(inventory, [false, false]); }
        catch (Exception e) { log!.LogWarning("VWG gem cut committed, but inventory notification failed: " + e.GetBaseException().Message); }
        return null;
    }
}
