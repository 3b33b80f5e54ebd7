/*
 * Works on a single vault directly. The tests cover deposit by using an item on it, hover text,
 * counts kept in ZDO keys with trophy aliases, changes while another peer owns the ZDO, the
 * interact check against wards and the static list of vaults. Each vault stands 2 m from the
 * player at the origin.
 */
using BrareZa.UI;
using UnityEngine;
using Xunit;

namespace BrareZa.Tests
{
    public class VaultTests : WorldTest
    {
        [Fact]
        public void Quick_deposit_stores_trophies_and_boss_items_and_refuses_anything_else()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f));

            Give("TrophyBoar", 3);
            // Using a carried stack deposits all of it and empties the slot.
            Assert.True(vault.UseItem(Player, Inventory.GetAllItems()[0]));
            Assert.Equal(3, vault.GetTrophyCount("TrophyBoar"));
            Assert.Empty(Inventory.GetAllItems());
            Assert.Equal("Stored 3x Boar trophy", LastMessage);

            Give("AncientSeed", 2);
            Assert.True(vault.UseItem(Player, Inventory.GetAllItems()[0]));
            Assert.Equal(2, vault.GetTrophyCount("AncientSeed"));

            Give("Wood", 5);
            // A refused item returns false and stays in the inventory, and a message is shown.
            Assert.False(vault.UseItem(Player, Inventory.GetAllItems()[0]));
            Assert.Equal("Only trophies and boss summoning items can be placed in the Trophy Vault!", LastMessage);
            Assert.Equal(5, Carried("Wood"));
            Assert.Equal(0, vault.GetTrophyCount("Wood"));
        }

        [Fact]
        public void Hover_text_names_the_piece_and_counts_what_is_stored()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f), "TrophyBoar", 3);
            vault.DepositTrophy("AncientSeed", 2);

            string hover = vault.GetHoverText();
            Assert.Contains("Trophy Vault", hover);
            // Three boar trophies and two seeds give a total of five across two kinds.
            Assert.Contains("<b>5</b> (2 types)", hover);
        }

        [Fact]
        public void Counts_follow_the_aliases_of_a_trophy()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f), "TrophyTroll", 2);
            ZDO zdo = vault.GetComponent<ZNetView>().GetZDO();
            // Deposited under the alias, the count is stored under the key of its canonical
            // prefab.
            Assert.Equal(2, zdo.GetInt("tv_cnt_TrophyFrostTroll"));

            // Saved under the alias key, as an older vault may be.
            zdo.Set("tv_cnt_TrophyTroll", 3);
            // The count sums both keys: 2 + 3 = 5.
            Assert.Equal(5, vault.GetTrophyCount("TrophyFrostTroll"));

            // Taking 4 empties the canonical key first (2 to 0), then the alias key gives the
            // other 2 (3 to 1).
            vault.WithdrawTrophy("TrophyFrostTroll", 4);
            Assert.Equal(0, zdo.GetInt("tv_cnt_TrophyFrostTroll"));
            Assert.Equal(1, zdo.GetInt("tv_cnt_TrophyTroll"));
            Assert.Equal(1, vault.GetTrophyCount("TrophyTroll"));
        }

        [Fact]
        public void A_vault_another_peer_owns_changes_through_its_rpc()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f));
            ZDO zdo = vault.GetComponent<ZNetView>().GetZDO();
            // Makes another peer the owner of the vault's ZDO.
            zdo.m_owner = 2;

            vault.DepositTrophy("TrophyWolf", 4);
            Assert.Equal(4, vault.GetTrophyCount("TrophyWolf"));
            vault.WithdrawTrophy("TrophyWolf", 3);
            Assert.Equal(1, vault.GetTrophyCount("TrophyWolf"));
            // The counts changed while ownership stayed with the other peer.
            Assert.Equal(2, zdo.m_owner);
        }

        [Fact]
        public void Interact_opens_the_window_where_the_ward_allows_it()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f));

            // The second argument is the hold flag of the game's Interact, and a held interaction
            // does not open the window.
            Assert.False(vault.Interact(Player, true, false));
            Assert.False(TrophyVaultUI.IsOpen);

            // Radius 10 around the origin covers the vault at 2 m, and the player is not
            // permitted.
            PrivateArea ward = Ward(Vector3.zero, 10f);
            Assert.False(vault.Interact(Player, false, false));
            Assert.False(TrophyVaultUI.IsOpen);

            ward.m_permitted.Add(Player);
            Assert.True(vault.Interact(Player, false, false));
            Assert.True(TrophyVaultUI.IsOpen);
        }

        [Fact]
        public void A_destroyed_vault_leaves_the_list_of_vaults()
        {
            TrophyVault vault = PlaceVault(new Vector3(2f, 0f, 0f));
            Assert.Equal(new[] { vault }, TrophyVault.All);

            Object.Destroy(vault.gameObject);
            Assert.Empty(TrophyVault.All);
        }
    }
}
