/*
 * Drives the vault window through its Unity UI objects, found by path under InventoryGui, clicking
 * buttons and reading labels as a player would. The constructor runs before every test: it fills a
 * vault with three boar trophies and three ancient seeds and opens the window by interacting, so
 * each test starts with the window open. WorldTest.Dispose closes it again. The helpers find slots
 * by their displayed name. The tests check counts, filters, the detail panel's take and deposit
 * buttons, the ways the window closes, and what the game does with input while it is open.
 */
using System.Linq;
using BrareZa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BrareZa.Tests
{
    public class WindowTests : WorldTest
    {
        private readonly TrophyVault _vault;

        public WindowTests()
        {
            _vault = PlaceVault(new Vector3(2f, 0f, 0f), "TrophyBoar", 3);
            _vault.DepositTrophy("AncientSeed", 3);
            // Interaction must succeed here, or every test would run without a window.
            Assert.True(_vault.Interact(Player, false, false));
        }

        private static Transform Window => InventoryGui.instance.transform.Find("BrareZa_UI");
        private static string Text(string path) => Window.Find(path).GetComponent<TextMeshProUGUI>().text;
        private static void Click(string path) => Window.Find(path).GetComponent<Button>().onClick.Invoke();
        private static bool DetailOpen => Window.Find("DetailModal").gameObject.activeSelf;

        private static Transform[] Slots
        {
            get
            {
                Transform content = Window.Find("ScrollView/Content");
                // Only active slots count, because filtered-out slots stay as children but are
                // switched off.
                return Enumerable.Range(0, content.childCount).Select(content.GetChild).Where(slot => slot.gameObject.activeSelf).ToArray();
            }
        }

        private static string[] SlotNames => Slots.Select(slot => slot.Find("Name").GetComponent<TextMeshProUGUI>().text).ToArray();
        /// <summary>
        /// Matched by prefix, since a slot's name label may carry rich text after the name.
        /// </summary>
        private static Transform Slot(string name) => Slots.First(slot => slot.Find("Name").GetComponent<TextMeshProUGUI>().text.StartsWith(name));

        private static void Inspect(string name) => Slot(name).GetComponent<Button>().onClick.Invoke();

        [Fact]
        public void Opened_it_counts_the_collection_and_shows_a_slot_per_entry()
        {
            // Two of the nine catalogue entries are stored, six items in total.
            Assert.Contains("2 / 9", Text("Header/Stats"));
            Assert.Contains("Total: <b>6</b>", Text("Header/Stats"));
            Assert.Equal(9, SlotNames.Length);
            Assert.Equal("x3", Slot("Boar trophy").Find("IconFrame/Count").GetComponent<TextMeshProUGUI>().text);
            // An entry with nothing stored shows an empty count, not x0.
            Assert.Equal("", Slot("Neck trophy").Find("IconFrame/Count").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void Built_without_the_inventory_font_its_labels_take_the_default_font()
        {
            TextMeshProUGUI containerName = InventoryGui.instance.m_containerName;
            // Removes the built window so the next interaction builds it anew.
            Object.Destroy(Window.gameObject);
            // Without the inventory's container label the new window has no font to copy, which is
            // the case under test.
            InventoryGui.instance.m_containerName = null;
            _vault.Interact(Player, false, false);
            // Restored before the assertion, so a failure cannot leave the shared GUI without its
            // label.
            InventoryGui.instance.m_containerName = containerName;
            TMP_FontAsset font = Window.Find("Header/Title").GetComponent<TextMeshProUGUI>().font;
            Object.Destroy(Window.gameObject);
            Assert.Same(TMP_Settings.defaultFontAsset, font);
        }

        [Fact]
        public void Biome_tabs_and_the_search_filter_the_slots()
        {
            Click("BiomeTabsBar/Tab_Meadows");
            // Names are cut at " <" to drop any rich text after the name.
            Assert.Equal(new[] { "Boar trophy", "Neck trophy", "Deer trophy" }, SlotNames.Select(n => n.Split(" <")[0]));

            Click("BiomeTabsBar/Tab_Boss Summons");
            // The boss tab lists the seed and bone, and also the deer trophy whose catalogue entry
            // names Eikthyr.
            Assert.Equal(new[] { "Deer trophy", "Ancient seed", "Withered bone" }, SlotNames.Select(n => n.Split(" <")[0]));

            Click("BiomeTabsBar/Tab_ALL");
            Assert.Equal(9, SlotNames.Length);

            // Assigning the text filters at once, with no frame run, and the match ignores case,
            // since "boar" finds "Boar trophy".
            Window.Find("Header/SearchInput").GetComponent<TMP_InputField>().text = "boar";
            Assert.Equal(new[] { "Boar trophy" }, SlotNames);
        }

        [Fact]
        public void The_detail_of_a_slot_takes_and_deposits()
        {
            Inspect("Boar trophy");
            Assert.True(DetailOpen);
            Assert.Contains("BOAR TROPHY", Text("DetailModal/Title"));
            Assert.Contains("Meadows", Text("DetailModal/Biome"));
            // The counts include the three stored and none carried.
            Assert.Contains("<b>x3</b>", Text("DetailModal/Counts"));
            Assert.Contains("<b>x0</b>", Text("DetailModal/Counts"));

            Click("DetailModal/Buttons/Take 1Btn");
            Assert.Equal((1, 2), (Carried("TrophyBoar"), _vault.GetTrophyCount("TrophyBoar")));
            // Taking a second one and then depositing one returns to one carried and two stored.
            Click("DetailModal/Buttons/Take 1Btn");
            Click("DetailModal/Buttons/Deposit 1Btn");
            Assert.Equal((1, 2), (Carried("TrophyBoar"), _vault.GetTrophyCount("TrophyBoar")));
            // Deposit All moves the carried one back, giving 0 and 3.
            Click("DetailModal/Buttons/Deposit AllBtn");
            Assert.Equal((0, 3), (Carried("TrophyBoar"), _vault.GetTrophyCount("TrophyBoar")));

            Click("DetailModal/Buttons/BackBtn");
            Inspect("Ancient seed");
            // The stack button offers the three seeds that the catalogue gives as the summon
            // count.
            Assert.Equal("Take 3 (Summon)", Text("DetailModal/Buttons/Take StackBtn/Text"));
            Click("DetailModal/Buttons/Take StackBtn");
            Assert.Equal((3, 0), (Carried("AncientSeed"), _vault.GetTrophyCount("AncientSeed")));
        }

        [Fact]
        public void Taking_into_a_full_inventory_keeps_the_trophies_in_the_vault()
        {
            // 1600 wood leaves no room for a trophy, as the message below shows.
            Give("Wood", 50 * 32);
            Inspect("Boar trophy");

            Click("DetailModal/Buttons/Take 1Btn");
            Assert.Equal("Inventory is full!", LastMessage);
            // A failed take leaves both counts as they were.
            Assert.Equal((0, 3), (Carried("TrophyBoar"), _vault.GetTrophyCount("TrophyBoar")));
        }

        [Fact]
        public void Deposit_all_moves_every_trophy_and_boss_item_from_the_inventory()
        {
            Give("TrophyBoar", 2);
            Give("WitheredBone", 4);
            Give("Wood", 5);

            Click("BottomBar/DepositAllBtn");
            // 3 + 2 = 5 boar trophies and 4 bones, while the wood stays behind.
            Assert.Equal((5, 4), (_vault.GetTrophyCount("TrophyBoar"), _vault.GetTrophyCount("WitheredBone")));
            Assert.Equal(new[] { "$item_wood" }, Inventory.GetAllItems().Select(i => i.m_shared.m_name));

            Click("BottomBar/DepositAllBtn");
            Assert.Equal("No trophies or boss offerings in your inventory to deposit.", LastMessage);
        }

        [Fact]
        public void Escape_the_close_button_walking_away_and_hiding_the_inventory_close_it()
        {
            Inspect("Boar trophy");
            // The first Escape closes only the detail panel, and the second closes the window.
            EngineLoop.RunFrame(0.02f, KeyCode.Escape);
            Assert.False(DetailOpen);
            Assert.True(TrophyVaultUI.IsOpen);
            EngineLoop.RunFrame(0.02f, KeyCode.Escape);
            Assert.False(TrophyVaultUI.IsOpen);

            _vault.Interact(Player, false, false);
            Click("BottomBar/CloseBottomBtn");
            Assert.False(TrophyVaultUI.IsOpen);

            _vault.Interact(Player, false, false);
            // Seven metres from the vault at 2 m, and one frame is enough for the window to close.
            Player.transform.position = new Vector3(9f, 0f, 0f);
            EngineLoop.RunFrame(0.02f);
            Assert.False(TrophyVaultUI.IsOpen);

            Player.transform.position = Vector3.zero;
            _vault.Interact(Player, false, false);
            // Hiding the inventory closes the vault window with it.
            InventoryGui.instance.Hide();
            Assert.False(TrophyVaultUI.IsOpen);
        }

        [Fact]
        public void While_open_the_game_takes_no_input_and_frees_the_cursor()
        {
            // Runs the camera's cursor update so the cursor checks below see its result while the
            // window is open.
            GameCamera.instance.UpdateMouseCapture();
            Assert.False(Player.TakeInput());
            // StoreGui reports itself visible while the window is open.
            Assert.True(StoreGui.IsVisible());
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

            TrophyVaultUI.Close();
            GameCamera.instance.UpdateMouseCapture();
            Assert.True(Player.TakeInput());
            Assert.False(StoreGui.IsVisible());
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        }
    }
}
