/*
 * Reads the settings file the plug-in wrote at start-up and lists the game methods its Harmony id
 * patched, checking both against fixed expectations.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BrareZa.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void Loading_the_plugin_writes_its_settings_and_patches_the_game()
        {
            string config = File.ReadAllText(GameFixture.ConfigPath);
            string[] settings =
            {
                "[1 - Crafting]", "CraftFromVault = true", "Range = 20", "Acceptable value range: From 2 to 500",
                "[2 - Ground Pickup]", "Enabled = true", "Interval = 1", "ShowNotification = true", "Acceptable value range: From 1 to 100"
            };
            Assert.All(settings, setting => Assert.Contains(setting, config));
            // Splitting on a text gives one more piece than it has occurrences, so this asserts
            // that "Range = 20" appears exactly twice.
            Assert.Equal(2, config.Split("Range = 20").Length - 1);

            string[] patched = Harmony.GetAllPatchedMethods()
                .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(BrareZaPlugin.PluginGuid))
                .Select(method => method.DeclaringType.Name + "." + method.Name)
                .OrderBy(name => name, System.StringComparer.Ordinal)
                .ToArray();
            string[] expected =
            {
                "Game.Start", "GameCamera.UpdateMouseCapture", "Inventory.CountItems", "Inventory.HaveItem",
                "InventoryGui.Hide", "InventoryGui.SetupRequirement", "ObjectDB.Awake", "ObjectDB.CopyOtherDB",
                "Player.ConsumeResources", "Player.HaveRequirementItems", "Player.HaveRequirements", "Player.TakeInput",
                "Player.UpdateKnownRecipesList", "StoreGui.IsVisible", "ZNetScene.Awake"
            };
            // The list must match in full, so a patch added or lost anywhere fails here.
            Assert.Equal(expected, patched);
        }
    }
}
