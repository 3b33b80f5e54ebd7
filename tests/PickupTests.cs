/*
 * Checks that trophies dropped on the ground move into a vault, either on the timed scan driven by
 * EngineLoop frames or at once through TrophyVaultPickup.CheckAllNow. The tests cover timing,
 * range, which vault gets a drop, which drops are left alone and the two pickup settings.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BrareZa.Tests
{
    public class PickupTests : WorldTest
    {
        private static readonly Vector3 VaultSpot = new Vector3(0f, 0f, 10f);

        private static List<ItemDrop> DropsInWorld =>
            (List<ItemDrop>)typeof(ItemDrop).GetField("s_instances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void A_dropped_trophy_is_pulled_into_the_vault_once_the_interval_has_passed()
        {
            TrophyVault vault = PlaceVault(VaultSpot);
            EngineLoop.RunFrame(2f); // a scan with nothing to take; the next comes one interval later

            // Five metres from the vault.
            ItemDrop drop = Drop("TrophyBoar", 2, new Vector3(0f, 0f, 15f));
            EngineLoop.RunFrame(0.5f);
            // Unity's overloaded comparison makes a destroyed object equal null, so this shows the
            // drop still exists.
            Assert.True(drop != null);
            Assert.Equal(0, vault.GetTrophyCount("TrophyBoar"));

            // 0.5 + 0.6 = 1.1 s since the last scan, which passes the one-second interval, so this
            // frame scans.
            EngineLoop.RunFrame(0.6f);
            Assert.Equal(2, vault.GetTrophyCount("TrophyBoar"));
            Assert.True(drop == null);
            Assert.DoesNotContain(drop, DropsInWorld);
            Assert.Equal("Trophy Vault absorbed 2x Boar trophy", LastMessage);
        }

        [Fact]
        public void The_closest_vault_the_player_may_use_gets_the_drop()
        {
            TrophyVault near = PlaceVault(VaultSpot);
            TrophyVault far = PlaceVault(new Vector3(0f, 0f, 16f));

            // Two metres from the near vault and four from the far one.
            Drop("TrophyWolf", 1, new Vector3(0f, 0f, 12f));
            TrophyVaultPickup.CheckAllNow();
            Assert.Equal((1, 0), (near.GetTrophyCount("TrophyWolf"), far.GetTrophyCount("TrophyWolf")));

            // A one-metre ward the player may not use covers only the near vault, so the next drop
            // goes to the far one.
            Ward(VaultSpot, 1f);
            Drop("TrophyWolf", 1, new Vector3(0f, 0f, 12f));
            TrophyVaultPickup.CheckAllNow();
            Assert.Equal((1, 1), (near.GetTrophyCount("TrophyWolf"), far.GetTrophyCount("TrophyWolf")));
        }

        [Fact]
        public void Drops_out_of_range_that_are_no_trophy_or_that_a_piece_left_stay()
        {
            TrophyVault vault = PlaceVault(VaultSpot);
            // Forty metres out, thirty from the vault.
            ItemDrop tooFar = Drop("TrophyBoar", 1, new Vector3(0f, 0f, 40f));
            ItemDrop wood = Drop("Wood", 5, new Vector3(0f, 0f, 12f));
            ItemDrop fromPiece = Drop("TrophyBoar", 1, new Vector3(0f, 0f, 12f));
            // Marks the drop as left by a piece, and the pickup leaves such drops in place.
            fromPiece.GetComponent<ZNetView>().GetZDO().Set("piece", 1);

            TrophyVaultPickup.CheckAllNow();
            Assert.True(tooFar != null && wood != null && fromPiece != null);
            Assert.Equal(0, vault.GetTrophyCount("TrophyBoar") + vault.GetTrophyCount("Wood"));
        }

        [Fact]
        public void The_settings_switch_the_pickup_and_its_message()
        {
            TrophyVault vault = PlaceVault(VaultSpot);
            ModConfig.PickupEnabled.Value = false;
            ItemDrop drop = Drop("TrophyNeck", 1, new Vector3(0f, 0f, 12f));
            TrophyVaultPickup.CheckAllNow();
            Assert.True(drop != null);

            ModConfig.PickupEnabled.Value = true;
            ModConfig.PickupNotify.Value = false;
            // The same drop is taken now, and with notifications off no message is added; the
            // constructor cleared earlier messages, so LastMessage is null.
            TrophyVaultPickup.CheckAllNow();
            Assert.True(drop == null);
            Assert.Equal(1, vault.GetTrophyCount("TrophyNeck"));
            Assert.Null(LastMessage);
        }
    }
}
