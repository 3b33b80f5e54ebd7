/*
 * Checks what the plug-in adds to the game at start: the vault prefab registered with ZNetScene,
 * its place and cost in the hammer's build list, and the catalogue of trophies and boss items in
 * TrophyDatabase. The tests only read this global data, apart from one CopyOtherDB call.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrareZa.Tests
{
    public class StartTests : WorldTest
    {
        private static GameObject Vault => ZNetScene.instance.GetPrefab("brareza");

        [Fact]
        public void The_vault_piece_is_made_from_the_chest_with_its_own_model_and_icon()
        {
            Assert.Same(TrophyVaultPrefabs.VaultPrefab, Vault);
            // Exact components in exact order, so an added Container or any other behaviour fails.
            Assert.Equal(new[] { "ZNetView", "Piece", "WearNTear", "TrophyVault" }, Vault.GetComponents<MonoBehaviour>().Select(s => s.GetType().Name));
            Piece piece = Vault.GetComponent<Piece>();
            Assert.Equal("Trophy Vault", piece.m_name);
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.True(piece.m_canBeRemoved);
            Assert.Equal((128, 128), (piece.m_icon.texture.width, piece.m_icon.texture.height));

            // Every renderer under the chest's "New" model must be disabled, inactive ones
            // included.
            Assert.All(Vault.transform.Find("New").GetComponentsInChildren<Renderer>(true), chestPart => Assert.False(chestPart.enabled));
            foreach (string part in new[] { "Wood", "Gold", "Runes" })
            {
                // Each custom part must be visible and have a mesh with triangles.
                Transform model = Vault.transform.Find("TrophyVaultCustomModel/" + part);
                Assert.True(model.GetComponent<MeshRenderer>().enabled);
                Assert.NotEmpty(model.GetComponent<MeshFilter>().sharedMesh.triangles);
            }
            // Every rune stroke lies flat on its face: only its 0.01 depth stands out of the cabinet.
            Mesh runes = Vault.transform.Find("TrophyVaultCustomModel/Runes").GetComponent<MeshFilter>().sharedMesh;
            // A vertex passes if it lies within 0.0051 of either face plane, z = 0.168 or z =
            // -0.28; for example, z = 0.173 is 0.005 off and passes.
            Assert.All(runes.vertices, v => Assert.InRange(Mathf.Min(Mathf.Abs(v.z - 0.168f), Mathf.Abs(v.z + 0.28f)), 0f, 0.0051f));
            Assert.NotNull(Vault.transform.Find("RunicGlow").GetComponent<Light>());
            // The prefab itself is not counted among the live vaults.
            Assert.Empty(TrophyVault.All);
        }

        [Fact]
        public void The_hammer_lists_the_vault_once_after_the_chest_with_its_cost_and_station()
        {
            // Copying the database into itself again must not add the vault a second time.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);

            PieceTable hammer = Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The vault sits right after the wood chest and before the floor.
            Assert.Equal(new[] { "piece_workbench", "piece_chest_wood", "brareza", "wood_floor" }, hammer.m_pieces.Select(p => p.name));
            Piece piece = Vault.GetComponent<Piece>();
            Assert.Equal(new[] { "FineWood x10", "Iron x2", "BoneFragments x5" }, piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
            // The piece counts as known to the local player.
            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        }

        [Fact]
        public void The_catalogue_holds_the_trophies_and_boss_items_in_biome_order()
        {
            Assert.Equal(
                new[] { "TrophyBoar", "TrophyNeck", "TrophyDeer", "TrophyGreydwarf", "TrophyFrostTroll", "AncientSeed", "TrophyDraugr", "WitheredBone", "TrophyWolf" },
                TrophyDatabase.AllTrophies.Select(e => e.PrefabName));
            TrophyEntry boar = TrophyDatabase.Find("TrophyBoar");
            Assert.Equal(("Boar trophy", "Meadows", false), (boar.LocalizedName, boar.BiomeName, boar.IsBossSummon));
            TrophyEntry seed = TrophyDatabase.Find("AncientSeed");
            Assert.Equal(("Ancient seed", "Black Forest", true, "The Elder", 3), (seed.LocalizedName, seed.BiomeName, seed.IsBossSummon, seed.BossName, seed.RequiredSummonCount));
            Assert.Equal("Eikthyr", TrophyDatabase.Find("TrophyDeer").BossName);
            Assert.Equal("Swamp", TrophyDatabase.Find("TrophyDraugr").BiomeName);
            // The official order also covers prefabs such as TrophyCultistFire that are not among
            // the nine catalogue entries above.
            Assert.Equal(31, TrophyDatabase.GetOfficialWikiOrder("TrophyCultistFire"));

            Assert.Equal("TrophyFrostTroll", TrophyDatabase.GetCanonicalPrefab("TrophyTroll"));
            // Both the alias prefab name and the localized name lead to the canonical prefab.
            Assert.Equal("TrophyFrostTroll", TrophyDatabase.GetCanonicalPrefab("Troll trophy"));
        }
    }
}
