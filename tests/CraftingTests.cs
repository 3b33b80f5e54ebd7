/*
 * Checks that crafting and building count and spend trophies held in a vault near the player,
 * alongside the inventory. Every vault here is placed through the inherited helpers, which put the
 * player at the origin before each test, so a vault at 10 on z stands 10 m from the player.
 */
using UnityEngine;
using Xunit;

namespace BrareZa.Tests
{
    public class CraftingTests : WorldTest
    {
        private static readonly Vector3 TenMetres = new Vector3(0f, 0f, 10f);

        /// <summary>
        /// A new array on every read, because the building test assigns it to a prefab that the
        /// whole run shares.
        /// </summary>
        private static Piece.Requirement[] TwoBoarTrophies =>
            new[] { new Piece.Requirement { m_resItem = Item("TrophyBoar").GetComponent<ItemDrop>(), m_amount = 2 } };

        [Fact]
        public void A_recipe_counts_and_takes_trophies_from_a_nearby_vault()
        {
            TrophyVault vault = PlaceVault(TenMetres, "TrophyBoar", 3);
            Recipe recipe = new Recipe { m_resources = TwoBoarTrophies };

            Assert.True(Player.HaveRequirementItems(recipe, false, 1));
            // Three are stored and two are required, so the vault is left with one.
            Player.ConsumeResources(recipe.m_resources, 1);
            Assert.Equal(1, vault.GetTrophyCount("TrophyBoar"));
        }

        [Fact]
        public void What_the_player_carries_is_used_before_the_vault()
        {
            TrophyVault vault = PlaceVault(TenMetres, "TrophyBoar", 3);
            // With one carried and three stored, a cost of two takes the carried one first and
            // only one from the vault, giving 0 and 2.
            Give("TrophyBoar", 1);

            Player.ConsumeResources(TwoBoarTrophies, 1);
            Assert.Equal(0, Carried("TrophyBoar"));
            Assert.Equal(2, vault.GetTrophyCount("TrophyBoar"));
        }

        [Fact]
        public void Building_a_piece_and_its_requirement_row_count_the_vault()
        {
            PlaceVault(TenMetres, "TrophyBoar", 3);
            Piece piece = TrophyVaultPrefabs.VaultPrefab.GetComponent<Piece>();
            Piece.Requirement[] cost = piece.m_resources;
            // The prefab lives for the whole run, so its real cost is swapped out here and put
            // back in the finally block whatever the assertions do.
            piece.m_resources = TwoBoarTrophies;
            try
            {
                Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
                Assert.True(InventoryGui.SetupRequirement(null, piece.m_resources[0], Player, false, 1));
            }
            finally
            {
                piece.m_resources = cost;
            }
        }

        [Fact]
        public void Counting_outside_a_requirement_check_sees_only_the_inventory()
        {
            // The vault holds three, yet plain counting reports none, so vault stock only joins
            // the count while a requirement is being checked.
            PlaceVault(TenMetres, "TrophyBoar", 3);

            Assert.Equal(0, Carried("TrophyBoar"));
            Assert.False(Inventory.HaveItem("$item_trophy_boar"));
        }

        [Fact]
        public void Vaults_out_of_range_behind_a_ward_or_switched_off_are_not_counted()
        {
            Recipe recipe = new Recipe { m_resources = TwoBoarTrophies };

            // At 30 m this vault lies beyond the crafting range of 20 written to the config, and
            // it stays placed for the rest of the test.
            PlaceVault(new Vector3(0f, 0f, 30f), "TrophyBoar", 3);
            Assert.False(Player.HaveRequirementItems(recipe, false, 1));

            PlaceVault(TenMetres, "TrophyBoar", 3);
            // The ward covers the in-range vault and does not permit the player.
            PrivateArea ward = Ward(TenMetres, 5f);
            Assert.False(Player.HaveRequirementItems(recipe, false, 1));

            Object.Destroy(ward.gameObject);
            ModConfig.CraftFromVault.Value = false;
            Assert.False(Player.HaveRequirementItems(recipe, false, 1));
            ModConfig.CraftFromVault.Value = true;
            // Turning the setting back on counts the 10 m vault again, so the false just before
            // came from the setting.
            Assert.True(Player.HaveRequirementItems(recipe, false, 1));
        }
    }
}
