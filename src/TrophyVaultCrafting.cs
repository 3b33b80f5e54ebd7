/*
 * Lets the local player craft with trophies held in nearby vaults. Local-player requirement checks
 * raise a nesting counter for their duration; while it is above zero, CountItems and HaveItem on
 * that player's inventory add counts from vaults within craft range that pass the ward check.
 * ConsumeResources snapshots trophy counts before the game consumes, then withdraws each
 * requirement's uncovered part from those vaults. Other patches set up the prefab and database as
 * ZNetScene and ObjectDB load, keep the vault piece known, and hand input and cursor to the vault
 * UI. A timed component on Game moves ground trophies into the closest vault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrareZa
{
    /// <summary>
    /// Enables crafting from nearby Trophy Vaults by transparently extending
    /// the local player's inventory counts with vault contents during requirement checks.
    ///  1) Patches Player.HaveRequirementItems, HaveRequirements, and InventoryGui.SetupRequirement
    ///     to mark the crafting context
    ///  2) Inventory.CountItems / HaveItem add nearby vault counts inside that context
    ///  3) Player.ConsumeResources withdraws the shortfall from nearby vaults
    /// </summary>
    public static class TrophyVaultCrafting
    {
        /// <summary>
        /// A depth counter rather than a flag, because requirement checks can run inside one
        /// another; the context stays active until the outermost Exit.
        /// </summary>
        private static int _contextDepth;

        /// <summary>
        /// Falls back to 20 units when the config entry is not bound.
        /// </summary>
        public static float CraftRange => ModConfig.CraftRange != null ? ModConfig.CraftRange.Value : 20f;

        public static bool IsActive => _contextDepth > 0;

        public static void Enter()
        {
            _contextDepth++;
        }

        public static void Exit()
        {
            // Clamped at zero so an unmatched Exit cannot push the depth negative, which would
            // leave the context inactive after the next Enter.
            if (_contextDepth > 0)
            {
                _contextDepth--;
            }
        }

        /// <summary>
        /// How many trophies of a given prefab are in vaults within craft range?
        /// </summary>
        public static int GetNearbyVaultTrophyCount(string sharedOrPrefabName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(sharedOrPrefabName)) return 0;
            // Only an explicit false disables vault crafting; an unbound config entry leaves it
            // on.
            if (ModConfig.CraftFromVault != null && !ModConfig.CraftFromVault.Value) return 0;

            string canonical = TrophyDatabase.GetCanonicalPrefab(sharedOrPrefabName);
            int total = 0;

            float range = CraftRange;
            // Distances are compared squared to avoid a square root; a range of 20 gives a limit
            // of 400.
            float rangeSqr = range * range;
            Vector3 playerPos = player.transform.position;

            for (int i = 0; i < TrophyVault.All.Count; i++)
            {
                TrophyVault vault = TrophyVault.All[i];
                if (vault == null || !vault.IsValid) continue;
                if ((vault.transform.position - playerPos).sqrMagnitude > rangeSqr) continue;
                // Vaults in range but inside a ward the player cannot access are left out, the
                // same filters WithdrawForCraft applies, so counted trophies are also the ones it
                // can draw from.
                if (!PrivateArea.CheckAccess(vault.transform.position, 0f, false, false)) continue;

                // Each vault's count already folds in its alias keys.
                total += vault.GetTrophyCount(canonical);
            }

            return total;
        }

        /// <summary>
        /// Withdraw trophies from nearby vaults. Returns actual amount withdrawn.
        /// </summary>
        public static int WithdrawForCraft(string sharedOrPrefabName, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || amount <= 0 || string.IsNullOrEmpty(sharedOrPrefabName)) return 0;
            if (ModConfig.CraftFromVault != null && !ModConfig.CraftFromVault.Value) return 0;

            string canonical = TrophyDatabase.GetCanonicalPrefab(sharedOrPrefabName);
            int remaining = amount;

            float range = CraftRange;
            float rangeSqr = range * range;
            Vector3 playerPos = player.transform.position;

            // Vaults are drained in list order, not by distance, until the request is met.
            // Example: 5 needed, first vault holds 3 and second 4: the first gives 3, the second
            // 2.
            for (int i = 0; i < TrophyVault.All.Count && remaining > 0; i++)
            {
                TrophyVault vault = TrophyVault.All[i];
                if (vault == null || !vault.IsValid) continue;
                if ((vault.transform.position - playerPos).sqrMagnitude > rangeSqr) continue;
                if (!PrivateArea.CheckAccess(vault.transform.position, 0f, false, false)) continue;

                int available = vault.GetTrophyCount(canonical);
                if (available <= 0) continue;

                int toWithdraw = Mathf.Min(available, remaining);
                vault.WithdrawTrophy(canonical, toWithdraw);
                remaining -= toWithdraw;
            }

            // The return is the total requested from vaults; it is below amount only when the
            // vaults in range held too little.
            int withdrawn = amount - remaining;
            if (withdrawn > 0)
            {
                BrareZaPlugin.Log?.LogInfo(
                    $"Craft from Vault: consumed {withdrawn}x {canonical} from nearby Trophy Vault.");
            }

            return withdrawn;
        }
    }

    // ==================================================================
    // HARMONY PATCHES: Craft from Nearby Vaults
    // ==================================================================

    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class Player_HaveRequirementItems_Patch
    {
        private static void Prefix(ref bool __state, Player __instance)
        {
            // __state records whether this call entered the context, so the finalizer exits only
            // for calls that entered; checks on other players leave the counter untouched.
            __state = __instance != null && __instance == Player.m_localPlayer;
            if (__state)
                TrophyVaultCrafting.Enter();
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so the depth is restored on every
        /// path; returning the exception unchanged lets it propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                TrophyVaultCrafting.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class Player_HaveRequirementsPiece_Patch
    {
        private static void Prefix(ref bool __state, Player __instance)
        {
            // Same enter/exit pairing, here for piece placement requirement checks.
            __state = __instance != null && __instance == Player.m_localPlayer;
            if (__state)
                TrophyVaultCrafting.Enter();
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                TrophyVaultCrafting.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class InventoryGui_SetupRequirement_Patch
    {
        private static void Prefix(ref bool __state, Player player)
        {
            // Same enter/exit pairing, keyed on the player argument, for the requirement display
            // in the crafting panel.
            __state = player != null && player == Player.m_localPlayer;
            if (__state)
                TrophyVaultCrafting.Enter();
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                TrophyVaultCrafting.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class Inventory_CountItems_Patch
    {
        private static void Postfix(Inventory __instance, string name, int quality, ref int __result)
        {
            // Vault counts are added only inside the context, only for the local player's
            // inventory and only for queries at quality 1 or below, since vault counters carry no
            // quality.
            if (!TrophyVaultCrafting.IsActive) return;
            if (name == null) return;
            if (quality > 1) return;

            if (Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetInventory())
            {
                __result += TrophyVaultCrafting.GetNearbyVaultTrophyCount(name);
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
    internal static class Inventory_HaveItem_Patch
    {
        private static void Postfix(Inventory __instance, string name, ref bool __result)
        {
            // Only turns a false into true; a positive answer from the inventory itself is left as
            // is.
            if (__result) return;
            if (!TrophyVaultCrafting.IsActive) return;
            if (name == null) return;

            if (Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetInventory())
            {
                if (TrophyVaultCrafting.GetNearbyVaultTrophyCount(name) > 0)
                {
                    __result = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class Player_ConsumeResources_Patch
    {
        /// <summary>
        /// Runs before the game removes items, snapshotting how many of each trophy requirement the
        /// inventory holds. The count goes through CountItems, so it includes vault contents only
        /// if the crafting context is active at that moment.
        /// </summary>
        private static void Prefix(Player __instance, Piece.Requirement[] requirements,
            int qualityLevel, int multiplier, out Dictionary<string, int> __state)
        {
            // Created before any early return so the postfix always receives a non-null
            // dictionary.
            __state = new Dictionary<string, int>();

            if (__instance != Player.m_localPlayer) return;
            if (requirements == null) return;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null) return;

            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null) continue;
                string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
                // Only trophy requirements are recorded; other materials never reach the vault
                // withdrawal in the postfix.
                if (!TrophyDatabase.IsTrophyItem(sharedName, req.m_resItem.gameObject.name)) continue;

                __state[sharedName] = inventory.CountItems(sharedName, -1, true);
            }
        }

        private static void Postfix(Player __instance, Piece.Requirement[] requirements,
            int qualityLevel, int multiplier, Dictionary<string, int> __state)
        {
            if (__instance != Player.m_localPlayer || requirements == null || __state == null) return;

            CraftingStation station = __instance.GetCurrentCraftingStation();

            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null) continue;

                // Skips requirements that do not apply: at a station, those whose upgrader flag
                // differs from the station's; with no station, any upgrader-only requirement.
                if (station != null)
                {
                    if (station.m_upgrader != req.m_upgraderResource) continue;
                }
                else
                {
                    if (req.m_upgraderResource) continue;
                }

                // Total need for this craft; e.g. 2 per craft with multiplier 3 gives 6.
                int amount = req.GetAmount(qualityLevel) * multiplier;
                if (amount <= 0) continue;

                string sharedName = req.m_resItem.m_itemData.m_shared.m_name;
                if (__state.TryGetValue(sharedName, out int beforeCount))
                {
                    // Whatever the snapshot could not cover is taken from vaults. Example: 4 in
                    // inventory, 6 needed: 4 counted as consumed, 2 withdrawn from vaults.
                    int consumed = Mathf.Min(beforeCount, amount);
                    int fromVault = amount - consumed;

                    if (fromVault > 0)
                    {
                        TrophyVaultCrafting.WithdrawForCraft(sharedName, fromVault);
                    }
                }
            }
        }
    }

    // ==================================================================
    // PREFAB DEPLOYMENT
    // ==================================================================

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;
            try
            {
                // Init runs once the network scene exists; an exception is logged instead of
                // escaping from the scene's Awake.
                TrophyVaultPrefabs.Init(__instance);
            }
            catch (Exception ex)
            {
                BrareZaPlugin.Log?.LogError($"Failed to init Trophy Vault prefab in ZNetScene: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            // Skipped while the ObjectDB has no items; the database is refreshed before
            // TryFinalize runs.
            if (__instance == null || __instance.m_items.Count == 0) return;
            try
            {
                TrophyDatabase.Refresh();
                TrophyVaultPrefabs.TryFinalize();
            }
            catch (Exception ex)
            {
                BrareZaPlugin.Log?.LogError($"Failed to refresh TrophyDatabase in ObjectDB: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Same refresh-then-finalize order as the ObjectDB Awake patch, repeated after the
                // item database has been copied.
                TrophyDatabase.Refresh();
                TrophyVaultPrefabs.TryFinalize();
            }
            catch (Exception ex)
            {
                BrareZaPlugin.Log?.LogError($"Failed in ObjectDB.CopyOtherDB: {ex}");
            }
        }
    }

    // ==================================================================
    // UI HOOK PATCHES
    // ==================================================================

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Closing the inventory also closes the vault UI.
            BrareZa.UI.TrophyVaultUI.Close();
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class Player_UpdateKnownRecipesList_Patch
    {
        /// <summary>
        /// Private m_knownRecipes is reached by reflection; if the field lookup fails the patch
        /// does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo KnownRecipesField =
            AccessTools.Field(typeof(Player), "m_knownRecipes");

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == null || TrophyVaultPrefabs.VaultPrefab == null || KnownRecipesField == null) return;

            try
            {
                // After the game rebuilds the known list, the vault piece's name is added so it
                // counts as a known recipe without being unlocked; any exception here is ignored.
                Piece piece = TrophyVaultPrefabs.VaultPrefab.GetComponent<Piece>();
                if (piece != null)
                {
                    var known = KnownRecipesField.GetValue(__instance) as HashSet<string>;
                    if (known != null && !known.Contains(piece.m_name))
                    {
                        known.Add(piece.m_name);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Block character actions (spells, placement, attacks) from activating while
    /// the Trophy Vault UI is open.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Player_TakeInput_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Forces the result false for as long as the UI reports open; normal input resumes on
            // the first call after it closes.
            if (BrareZa.UI.TrophyVaultUI.IsOpen)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class StoreGui_IsVisible_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // Makes the store GUI report visible whenever the vault UI is open, so any code that
            // checks StoreGui.IsVisible also reacts to the vault window.
            if (BrareZa.UI.TrophyVaultUI.IsOpen)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GameCamera_UpdateMouseCapture_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after the camera's own capture logic, overriding whatever lock it applied on
            // each frame the UI is open.
            if (BrareZa.UI.TrophyVaultUI.IsOpen)
            {
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }
    }

    // ==================================================================
    // VAULT VACUUM — Pickup trophies from the ground into nearby vaults
    // ==================================================================

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Game __instance)
        {
            // Adds the pickup component at most once per Game object.
            if (__instance != null && __instance.gameObject.GetComponent<TrophyVaultPickup>() == null)
            {
                __instance.gameObject.AddComponent<TrophyVaultPickup>();
                BrareZaPlugin.Log?.LogInfo("TrophyVaultPickup component attached to Game.");
            }
        }
    }

    /// <summary>
    /// MonoBehaviour global trophy absorber. Attached to the Game object and periodically
    /// moves trophies lying on the ground into the closest nearby vault.
    /// </summary>
    public class TrophyVaultPickup : MonoBehaviour
    {
        /// <summary>
        /// Static handle lets CheckAllNow start a scan outside the timer; OnDestroy clears it only
        /// if this instance is still the registered one.
        /// </summary>
        private static TrophyVaultPickup _instance;
        private float _timer;
        /// <summary>
        /// Static, so only the first pickup error is logged for the life of the process, however
        /// many drops fail afterwards.
        /// </summary>
        private static bool _loggedError;

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
        /// <summary>
        /// Runs an immediate scan; does nothing when no pickup component is attached.
        /// </summary>
        public static void CheckAllNow()
        {
            if (_instance != null)
            {
                _instance.ScanAndPickup();
            }
        }
        private void Update()
        {
            // _timer starts at zero, so the first Update scans at once; later intervals are
            // clamped to at least 0.25 s, e.g. a configured 0.1 becomes 0.25.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;

            float interval = ModConfig.PickupInterval != null ? ModConfig.PickupInterval.Value : 1.0f;
            _timer = Mathf.Max(0.25f, interval);

            ScanAndPickup();
        }

        /// <summary>
        /// ItemDrop keeps its live instances in a private static field read here by reflection; a
        /// null result makes the scan return early.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InstancesField = 
            AccessTools.Field(typeof(ItemDrop), "s_instances");

        private void ScanAndPickup()
        {
            if (ModConfig.PickupEnabled != null && !ModConfig.PickupEnabled.Value) return;
            // Nothing happens while no vault is registered or there is no local player.
            if (TrophyVault.All.Count == 0 || Player.m_localPlayer == null) return;

            List<ItemDrop> drops = InstancesField?.GetValue(null) as List<ItemDrop>;
            if (drops == null || drops.Count == 0) return;

            // Iterates a copy because absorbed drops are destroyed during the loop, which may
            // change the live list.
            List<ItemDrop> queue = drops.ToList();
            for (int i = 0; i < queue.Count; i++)
            {
                ItemDrop drop = queue[i];
                if (drop == null) continue;
                // Each drop gets its own try/catch so one failure does not stop the rest of the
                // scan.
                try
                {
                    TryAbsorb(drop);
                }
                catch (Exception ex)
                {
                    if (!_loggedError)
                    {
                        _loggedError = true;
                        BrareZaPlugin.Log?.LogError($"[BrareZa] Pickup error for '{drop.name}': {ex}");
                    }
                }
            }
        }

        public static bool TryAbsorb(ItemDrop drop)
        {
            // Placed pieces are never absorbed, and drops without a valid network view are
            // skipped.
            if (drop == null || drop.IsPiece()) return false;

            ZNetView nview = drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;

            // Load is called before m_itemData is read, so the stack size and type checks use the
            // drop's loaded data.
            drop.Load();
            ItemDrop.ItemData itemData = drop.m_itemData;
            if (itemData == null || itemData.m_stack <= 0) return false;

            // Check if it is a trophy
            if (!IsTrophy(drop, itemData)) return false;

            // Absorb only into the closest accessible vault within pickup range
            float vaultRange = ModConfig.PickupRange != null ? ModConfig.PickupRange.Value : 20f;
            float rangeSqr = vaultRange * vaultRange;

            TrophyVault closestVault = null;
            float closestDistSqr = float.MaxValue;
            Vector3 dropPos = drop.transform.position;

            for (int i = 0; i < TrophyVault.All.Count; i++)
            {
                TrophyVault vault = TrophyVault.All[i];
                if (vault == null || !vault.IsValid) continue;

                float distSqr = (vault.transform.position - dropPos).sqrMagnitude;
                // Range and distance filters come before the ward check, so a closer vault the
                // player cannot access is skipped and the search continues with farther ones.
                if (distSqr <= rangeSqr && distSqr < closestDistSqr)
                {
                    if (!PrivateArea.CheckAccess(vault.transform.position, 0f, false, false)) continue;
                    closestDistSqr = distSqr;
                    closestVault = vault;
                }
            }

            // With no accessible vault in range the drop stays on the ground.
            if (closestVault == null) return false;

            // Ownership is claimed so this client can destroy the drop's network object at the
            // end.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            string rawPrefabName = itemData.m_dropPrefab != null ? itemData.m_dropPrefab.name : drop.gameObject.name;
            // The drop prefab's name is preferred; the object name is the fallback, and its
            // seven-character "(Clone)" suffix is cut before canonicalizing.
            if (rawPrefabName.EndsWith("(Clone)"))
            {
                rawPrefabName = rawPrefabName.Substring(0, rawPrefabName.Length - 7);
            }
            string canonicalName = TrophyDatabase.GetCanonicalPrefab(rawPrefabName);
            int amount = itemData.m_stack;

            // DepositTrophy routes the amount to the vault's owner; the drop is destroyed only
            // after this call.
            closestVault.DepositTrophy(canonicalName, amount);

            // Trigger world feedback/effects
            if (Player.m_localPlayer != null)
            {
                try
                {
                    Player.m_localPlayer.m_pickupEffects?.Create(dropPos, Quaternion.identity, null, 1f, -1);
                }
                catch { }

                // Notifications
                if (ModConfig.PickupNotify != null && ModConfig.PickupNotify.Value)
                {
                    float distToPlayer = Vector3.Distance(Player.m_localPlayer.transform.position, dropPos);
                    // The message appears only when the player stands within 1.5 times the pickup
                    // range of the drop; with the default range of 20 that is 30 units.
                    if (distToPlayer <= vaultRange * 1.5f)
                    {
                        // Falls back to the canonical prefab name when localization or the shared
                        // name is unavailable.
                        string localizedName = (Localization.instance != null && !string.IsNullOrEmpty(itemData.m_shared?.m_name))
                            ? Localization.instance.Localize(itemData.m_shared.m_name)
                            : canonicalName;

                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                            $"Trophy Vault absorbed {amount}x {localizedName}");
                    }
                }
            }

            BrareZaPlugin.Log?.LogInfo($"[BrareZa] Vacuum absorbed {amount}x '{canonicalName}' into Trophy Vault!");

            // Destroying the network view removes the drop, so a later scan cannot absorb it a
            // second time.
            nview.Destroy();
            return true;
        }

        private static bool IsTrophy(ItemDrop drop, ItemDrop.ItemData itemData)
        {
            if (itemData == null) return false;
            // The Trophy item type decides at once; otherwise TrophyDatabase decides from the
            // shared and prefab names.
            if (itemData.m_shared != null && itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                return true;

            string rawPrefabName = itemData.m_dropPrefab != null ? itemData.m_dropPrefab.name : drop.gameObject.name;
            string sharedName = itemData.m_shared != null ? itemData.m_shared.m_name : null;

            return TrophyDatabase.IsTrophyItem(sharedName, rawPrefabName);
        }
    }
}
