/*
 * Loads as a BepInEx plugin in either of the two listed game processes, binds the crafting and
 * ground-pickup settings through ModConfig, then applies every Harmony patch found in this
 * assembly. Awake binds configuration before patching, so the ModConfig entries exist by the time
 * any patch runs, and OnDestroy removes the patches under the same Harmony id.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BrareZa
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class BrareZaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "arcade.valheim.brareza";
        public const string PluginName = "BrareZa";
        public const string PluginVersion = "1.3.0";

        private Harmony _harmony;
        /// <summary>
        /// Static so other classes can log without a plugin instance; it stays null until Awake
        /// runs, which is why callers such as TrophyDatabase use Log?.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // An exception from binding or patching is logged instead of thrown, so a failure
            // leaves the plugin loaded but possibly without its patches.
            try
            {
                ModConfig.Init(Config);
                _harmony.PatchAll(typeof(BrareZaPlugin).Assembly);
                Log.LogInfo("BrareZa v" + PluginVersion + " loaded and patches applied!");
            }
            catch (Exception ex)
            {
                Log.LogError("BrareZa failed to patch: " + ex);
            }
        }

        private void OnDestroy()
        {
            // The null-conditional covers Awake never having run; passing the id removes only
            // patches registered under this plugin's Harmony id.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }

    /// <summary>
    /// Keeps the bound entries in static fields so code can read them without a plugin instance;
    /// every field is null until Init runs.
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<bool> CraftFromVault;
        public static ConfigEntry<float> CraftRange;
        public static ConfigEntry<bool> PickupEnabled;
        public static ConfigEntry<float> PickupRange;
        public static ConfigEntry<float> PickupInterval;
        public static ConfigEntry<bool> PickupNotify;

        public static ConfigFile Config { get; private set; }

        public static void Init(ConfigFile config)
        {
            Config = config;

            CraftFromVault = config.Bind("1 - Crafting", "CraftFromVault", true,
                "Workbenches, forges, cauldrons and the hammer automatically craft using trophies stored in nearby Trophy Vaults.");
            // The AcceptableValueRange lets BepInEx keep the value within 2 to 500 meters; the
            // pickup Range and Interval below are limited the same way.
            CraftRange = config.Bind("1 - Crafting", "Range", 20f,
                new ConfigDescription("Distance in meters from the player to nearby Trophy Vaults for crafting stations and hammer.",
                    new AcceptableValueRange<float>(2f, 500f)));

            PickupEnabled = config.Bind("2 - Ground Pickup", "Enabled", true,
                "Trophies lying or dropped on the ground near a Trophy Vault are automatically pulled into the vault.");
            PickupRange = config.Bind("2 - Ground Pickup", "Range", 20f,
                new ConfigDescription("Distance in meters from a Trophy Vault to pull in dropped trophies on the ground.",
                    new AcceptableValueRange<float>(1f, 100f)));
            PickupInterval = config.Bind("2 - Ground Pickup", "Interval", 1f,
                new ConfigDescription("Seconds between scans for trophies lying on the ground.",
                    new AcceptableValueRange<float>(0.25f, 10f)));
            PickupNotify = config.Bind("2 - Ground Pickup", "ShowNotification", true,
                "Show a top-left HUD message when a dropped trophy is absorbed into the vault.");
        }
    }
}
