/*
 * Builds the one game world that all tests share and resets it around each test. GameFixture
 * deletes any saved config, adds the plug-in component and starts the world. GameCollection makes
 * xUnit create that fixture once for every class in the "Game" collection and run those classes
 * one after another. WorldTest, the base of every test class, puts the player and inventory in a
 * known state before a test. Afterwards it destroys every object its helpers made and switches the
 * three settings a test may turn off back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrareZa.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrareZa.Tests
{
    // BepInEx loads the plug-in once per game, then the game starts its world: once per test run.
    public sealed class GameFixture
    {
        public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "arcade.valheim.brareza.cfg");

        public GameFixture()
        {
            // Removing the file makes the plug-in write its default settings, which LoadTests
            // reads back.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            // Adding the component to a new object is what loads the plug-in, and it must happen
            // before the world starts.
            new GameObject("BepInEx_Manager").AddComponent<BrareZaPlugin>();
            ValheimWorld.Start();
            // One short frame lets the started world run its first update before any test.
            EngineLoop.RunFrame(0.02f);
        }
    }

    /// <summary>
    /// Tests share singletons such as the local player and the message HUD, so they must not run in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    // Each test starts with the player at the origin, empty-handed, and leaves no vault, drop or ward behind.
    [Collection("Game")]
    public abstract class WorldTest : IDisposable
    {
        /// <summary>
        /// Every object a helper creates, destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        protected WorldTest()
        {
            Player.transform.position = Vector3.zero;
            Inventory.GetAllItems().Clear();
            MessageHud.instance.m_lastMessages.Clear();
        }

        protected static Player Player => Player.m_localPlayer;
        protected static Inventory Inventory => Player.GetInventory();
        protected static string LastMessage => MessageHud.instance.m_lastMessages.LastOrDefault();

        protected static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
        protected static void Give(string item, int amount) => Inventory.AddItem(Item(item), amount);
        /// <summary>
        /// Counts by the item's shared name token, which is what the inventory counts by.
        /// </summary>
        protected static int Carried(string item) => Inventory.CountItems(Item(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        // Placed as the game places a built piece.
        protected TrophyVault PlaceVault(Vector3 position, string trophy = null, int count = 0)
        {
            GameObject placed = Object.Instantiate(ZNetScene.instance.GetPrefab(TrophyVaultPrefabs.PrefabName), position, Quaternion.identity);
            _made.Add(placed);
            TrophyVault vault = placed.GetComponent<TrophyVault>();
            // With no trophy named, the vault is returned empty.
            if (trophy != null) vault.DepositTrophy(trophy, count);
            return vault;
        }

        protected ItemDrop Drop(string item, int stack, Vector3 position)
        {
            GameObject dropped = Object.Instantiate(Item(item), position, Quaternion.identity);
            _made.Add(dropped);
            ItemDrop drop = dropped.GetComponent<ItemDrop>();
            // The stack size is set after spawning, so one drop object carries the whole amount.
            drop.m_itemData.m_stack = stack;
            return drop;
        }

        // A ward that does not permit the local player.
        protected PrivateArea Ward(Vector3 position, float radius)
        {
            GameObject stone = new GameObject("guard_stone");
            _made.Add(stone);
            stone.transform.position = position;
            PrivateArea ward = stone.AddComponent<PrivateArea>();
            ward.m_radius = radius;
            return ward;
        }

        public void Dispose()
        {
            TrophyVaultUI.Close();
            foreach (GameObject made in _made) Object.Destroy(made);
            // Back to the values the config file is written with.
            ModConfig.CraftFromVault.Value = true;
            ModConfig.PickupEnabled.Value = true;
            ModConfig.PickupNotify.Value = true;
        }
    }
}
