/*
 * Stores trophies and boss summoning items as per-prefab integer counters on the piece's networked
 * ZDO, under keys built from a fixed prefix plus a canonical prefab name. Writes happen only on
 * the ZDO owner: DepositTrophy and WithdrawTrophy call the RPC handler directly when this client
 * owns the object and otherwise send the named RPC, whose handler ignores the call unless it runs
 * on the owner. Reads fold alias prefab names from TrophyDatabase into the canonical count, and
 * withdrawals drain the canonical key before alias keys. Each vault with a ZDO adds itself to a
 * static list that other code scans for nearby vaults.
 */
using System.Collections.Generic;
using UnityEngine;
using BrareZa.UI;

namespace BrareZa
{
    /// <summary>
    /// Central storage that accepts any ItemType.Trophy item.
    /// Globally tracks all placed vault instances for live pickup vacuuming.
    /// </summary>
    public class TrophyVault : MonoBehaviour, Hoverable, Interactable
    {
        // All active vault instances globally
        public static readonly List<TrophyVault> All = new List<TrophyVault>();

        private ZNetView _nview;
        private Piece _piece;

        /// <summary>
        /// Each stored prefab gets its own ZDO int under this prefix plus the prefab name; a key
        /// that was never written reads as 0.
        /// </summary>
        private const string CountKeyPrefix = "tv_cnt_";

        /// <summary>
        /// Gate checked by every public member: false before Awake finds a ZNetView, or once the
        /// view no longer has a valid ZDO.
        /// </summary>
        public bool IsValid => _nview != null && _nview.IsValid();

        // ==================================================================
        // LIFECYCLE
        // ==================================================================

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();

            // Views without a ZDO skip both list membership and RPC registration, so such an
            // instance never appears in All and cannot receive the vault RPCs.
            if (_nview != null && _nview.GetZDO() != null)
            {
                All.Add(this);

                // Register RPCs
                _nview.Register<string, int>("RPC_AddTrophy", RPC_AddTrophy);
                // Both handlers take a prefab name and an amount; registering them here lets the
                // RPCs sent by DepositTrophy and WithdrawTrophy be handled on this object.
                _nview.Register<string, int>("RPC_TakeTrophy", RPC_TakeTrophy);
            }
        }

        private void OnDestroy()
        {
            // Remove is a no-op for instances that never joined All.
            All.Remove(this);
        }

        // ==================================================================
        // INTERACTION
        // ==================================================================

        public string GetHoverText()
        {
            if (!IsValid) return string.Empty;
            
            string name = _piece != null ? _piece.m_name : "Trophy Vault";
            // Both counts loop over every TrophyDatabase entry and re-read the ZDO, so each hover
            // text call makes two full passes over the database.
            int total = GetTotalTrophiesStored();
            int distinct = GetDistinctTrophiesStored();

            string title = $"<color=#ffcc00><b>{name}</b></color>";
            string counts = $"<color=#88ccff>Trophies & Boss Tributes: <b>{total}</b> ({distinct} types)</color>";
            string actionE = $"[<color=yellow><b>E</b></color>] Open Trophy Vault";
            string actionHotbar = $"[<color=yellow><b>1-8</b></color>] Quick Deposit Trophy / Offering";

            return title + "\n" + counts + "\n" + actionE + "\n" + actionHotbar;
        }

        public string GetHoverName()
        {
            return _piece != null ? _piece.m_name : "Trophy Vault";
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only a Player who passes the ward access check at the
            // vault's position opens the UI.
            if (hold || !IsValid) return false;
            Player player = user as Player;
            if (player == null) return false;

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return false;
            }

            TrophyVaultUI.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (item == null || !IsValid) return false;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            
            // Fallback check if it's a trophy or boss offering
            bool isTrophy = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy || prefabName.StartsWith("Trophy", System.StringComparison.OrdinalIgnoreCase);
            bool isBossOffering = TrophyDatabase.IsBossSummonItem(prefabName);

            // Accepted items are those of ItemType.Trophy, those whose prefab name starts with
            // "Trophy" in any letter case, and boss summon items recognised by TrophyDatabase.
            if (!isTrophy && !isBossOffering)
            {
                user.Message(MessageHud.MessageType.Center, "Only trophies and boss summoning items can be placed in the Trophy Vault!");
                return false;
            }

            // The whole stack is deposited, then the item is removed from the inventory; the
            // message reads m_stack from that same item data.
            DepositTrophy(prefabName, item.m_stack);
            user.GetInventory().RemoveItem(item);

            user.Message(MessageHud.MessageType.Center, $"Stored {item.m_stack}x {item.m_shared.m_name}");
            return true;
        }

        // ==================================================================
        // INVENTORY ACCESS
        // ==================================================================

        public int GetTrophyCount(string prefabName)
        {
            if (!IsValid) return 0;
            if (string.IsNullOrEmpty(prefabName)) return 0;

            // Lookups always start from the canonical name, so querying by an alias returns the
            // same combined total as querying the canonical name.
            string canonical = TrophyDatabase.GetCanonicalPrefab(prefabName);

            int count = _nview.GetZDO().GetInt(CountKeyPrefix + canonical, 0);

            // Fold in alias variants (e.g., queen_offering → queenbee_offering)
            List<string> aliases = TrophyDatabase.GetAliasesFor(canonical);
            if (aliases != null)
            {
                for (int i = 0; i < aliases.Count; i++)
                {
                    string alias = aliases[i];
                    // Skipping the canonical name keeps its key from being counted twice if the
                    // alias list contains it. Example: canonical key 3 and one alias key 2 give 5.
                    if (string.Equals(alias, canonical, System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    count += _nview.GetZDO().GetInt(CountKeyPrefix + alias, 0);
                }
            }

            return count;
        }

        public void DepositTrophy(string prefabName, int amount)
        {
            if (!IsValid || amount <= 0 || string.IsNullOrEmpty(prefabName)) return;

            string canonical = TrophyDatabase.GetCanonicalPrefab(prefabName);

            // The owner writes the ZDO directly with sender 0; any other client forwards the
            // request as an RPC so only the owner changes the counter.
            if (_nview.IsOwner())
            {
                RPC_AddTrophy(0, canonical, amount);
            }
            else
            {
                _nview.InvokeRPC("RPC_AddTrophy", canonical, amount);
            }
        }

        public void WithdrawTrophy(string prefabName, int amount)
        {
            if (!IsValid || amount <= 0 || string.IsNullOrEmpty(prefabName)) return;

            string canonical = TrophyDatabase.GetCanonicalPrefab(prefabName);

            if (_nview.IsOwner())
            {
                RPC_TakeTrophy(0, canonical, amount);
            }
            else
            {
                _nview.InvokeRPC("RPC_TakeTrophy", canonical, amount);
            }
        }

        private void RPC_AddTrophy(long sender, string prefabName, int amount)
        {
            // Read-then-write on the owner only; the key uses the name exactly as received, which
            // DepositTrophy has already canonicalized.
            if (!IsValid || !_nview.IsOwner()) return;

            string key = CountKeyPrefix + prefabName;
            int current = _nview.GetZDO().GetInt(key, 0);
            _nview.GetZDO().Set(key, current + amount);
        }

        /// <summary>
        /// Withdraws trophies with alias-aware logic:
        /// 1) Drain canonical key first.
        /// 2) If insufficient, pull from alias keys.
        /// </summary>
        private void RPC_TakeTrophy(long sender, string prefabName, int amount)
        {
            if (!IsValid || !_nview.IsOwner()) return;

            string canonical = TrophyDatabase.GetCanonicalPrefab(prefabName);
            string canonicalKey = CountKeyPrefix + canonical;
            int currentCanonical = _nview.GetZDO().GetInt(canonicalKey, 0);

            // Example: canonical key holds 2, an alias holds 5, 4 requested. The canonical key is
            // set to 0, remaining becomes 2, and the alias drops from 5 to 3.
            if (currentCanonical >= amount)
            {
                _nview.GetZDO().Set(canonicalKey, currentCanonical - amount);
                return;
            }

            // Partial withdraw: drain canonical, then borrow from aliases
            int remaining = amount - currentCanonical;
            _nview.GetZDO().Set(canonicalKey, 0);

            List<string> aliases = TrophyDatabase.GetAliasesFor(canonical);
            if (aliases != null)
            {
                // Aliases are drained in list order until the request is met; if the canonical key
                // and all aliases together hold less than amount, each of them ends at zero.
                for (int i = 0; i < aliases.Count && remaining > 0; i++)
                {
                    string alias = aliases[i];
                    if (string.Equals(alias, canonical, System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    string aliasKey = CountKeyPrefix + alias;
                    int aliasCount = _nview.GetZDO().GetInt(aliasKey, 0);
                    if (aliasCount <= 0) continue;

                    int take = Mathf.Min(aliasCount, remaining);
                    _nview.GetZDO().Set(aliasKey, aliasCount - take);
                    remaining -= take;
                }
            }
        }

        /// <summary>
        /// Sums GetTrophyCount over every TrophyDatabase entry, so each entry's share already
        /// includes its alias keys.
        /// </summary>
        public int GetTotalTrophiesStored()
        {
            if (!IsValid) return 0;
            
            int total = 0;
            foreach (TrophyEntry entry in TrophyDatabase.AllTrophies)
            {
                total += GetTrophyCount(entry.PrefabName);
            }
            return total;
        }

        /// <summary>
        /// Counts the database entries whose alias-inclusive count is above zero.
        /// </summary>
        public int GetDistinctTrophiesStored()
        {
            if (!IsValid) return 0;
            
            int distinct = 0;
            foreach (TrophyEntry entry in TrophyDatabase.AllTrophies)
            {
                if (GetTrophyCount(entry.PrefabName) > 0)
                    distinct++;
            }
            return distinct;
        }
    }
}
