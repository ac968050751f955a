/*
 * Exercises the Strange Portal build piece and the Golden Surfer Shoes inside the game. The portal
 * must sit in the hammer's table right after the wooden portal, take its cost, cycle its target on
 * use and start a run when walked into. On save it is stored as a flagged portal and must come
 * back as a Strange Portal on load, while an ordinary portal is left alone. The shoes must be
 * registered with their own stats and look, refuse a full bag, and be delivered once a run ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnakewaySurfer.Tests
{
    /// <summary>The Strange Portal piece and the Golden Surfer Shoes.</summary>
    public class PortalTests
    {
        [Fact]
        public void BuiltUsedAndWalkedInto()
        {
            Player p = Play.Fresh();
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            // The piece is found by position: it must come directly after portal_wood in the
            // hammer's list.
            Piece piece = table[table.FindIndex(g => g.name == "portal_wood") + 1].GetComponent<Piece>();
            Assert.Equal(SurfPortalPiece.PrefabName, piece.name);
            Assert.Same(piece.gameObject, ZNetScene.instance.GetPrefab(SurfPortalPiece.PrefabName));
            Assert.Equal((Piece.PieceCategory.Misc, null), (piece.m_category, piece.m_craftingStation));
            Assert.Equal("Ectoplasm10 Feathers10", string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + r.m_amount)));

            Play.Type("spawn Ectoplasm 12");
            Play.Type("spawn Feathers 10");
            Assert.Contains(": placed", Play.Type("build piece_surf_strangeportal"));
            Play.Type("surfprogress set meadows");   // the first-run dream is behind us
            Play.Frames(1);
            // Spawning 12 ectoplasm and 10 feathers against a cost of 10 each leaves 2 and 0,
            // showing that the build took the resources.
            Assert.Equal((2, 0), (p.GetInventory().CountItems("$item_ectoplasm"), p.GetInventory().CountItems("$item_feathers")));
            // Each use moves the target on: Meadows, then the dream, then back to Meadows.
            Assert.Contains("The portal now leads to Meadows", Play.Type("use"));
            Assert.Contains("The portal now leads to the dream", Play.Type("use"));
            Assert.Contains("The portal now leads to Meadows", Play.Type("use"));

            Play.Type("walk 3");
            Assert.Contains(" coins   ·   ", Play.Type("screen"));   // running, no dream
            Play.Type("press Escape");
            Play.Frames(150);
            Assert.True(SurfGame.Active == null, "standing in the portal after a run starts no other");
            Play.Type("walk -3");
            Play.Type("walk 3");
            Assert.True(SurfGame.Active != null, "stepping out and back in does");
        }

        [Fact]
        public void SavedAsAFlaggedPortalAndTurnedBackOnLoad()
        {
            Player p = Play.Fresh();
            Play.Type("spawn Ectoplasm 10");
            Play.Type("spawn Feathers 10");
            Play.Type("build piece_surf_strangeportal");
            ZDO zdo = Object.FindObjectOfType<StrangePortal>().GetComponent<ZNetView>().GetZDO();
            Assert.Equal(SurfPortalPiece.VanillaHash, zdo.GetPrefab());
            Assert.True(zdo.GetBool(SurfPortalPiece.FlagKey));

            // Loaded as the game loads a saved object: its prefab, taking over the saved ZDO.
            ZNetView.m_initZDO = zdo;
            GameObject loaded = Object.Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
            // An ordinary wooden portal made at the same time, without the flag, must stay a
            // working vanilla portal.
            GameObject plain = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"));
            Play.Frames(1);
            Assert.Null(loaded.GetComponent<TeleportWorld>());
            Assert.Equal("Strange Portal", loaded.GetComponent<Piece>().m_name);
            Assert.Equal("Ectoplasm", loaded.GetComponent<Piece>().m_resources[0].m_resItem.name);
            // Interacting writes the portal's target into the adopted ZDO, so the loaded object is
            // wired to the saved record.
            Assert.True(loaded.GetComponent<StrangePortal>().Interact(p, false, false));
            Assert.Equal("0:0", zdo.GetString("surf_portal_target"));
            Assert.NotNull(plain.GetComponent<TeleportWorld>());
            Assert.Null(plain.GetComponent<StrangePortal>());
        }

        [Fact]
        public void ShoesRegisteredAndOwedUntilARunEnds()
        {
            Player p = Play.Fresh();
            GameObject shoes = ObjectDB.instance.GetItemPrefab(SurferShoes.PrefabName);
            GameObject bronze = ObjectDB.instance.GetItemPrefab("TrinketBronzeStamina");
            Assert.Same(shoes, ZNetScene.instance.GetPrefab(SurferShoes.PrefabName));
            var s = shoes.GetComponent<ItemDrop>().m_itemData.m_shared;
            var b = bronze.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(("Golden Surfer Shoes", 0.15f, "$item_trinket_bronzestamina", 0.05f), (s.m_name, s.m_movementModifier, b.m_name, b.m_movementModifier));
            // The bronze trinket is checked beside the shoes to make sure it keeps its own name,
            // speed modifier, icon and colour while the shoes get theirs.
            Assert.NotSame(b.m_icons[0], s.m_icons[0]);
            Assert.Equal(2.5f, ((SE_Stats)s.m_fullAdrenalineSE).m_staminaRegenMultiplier);
            Assert.Equal(new Color(1f, 0.76f, 0.22f), shoes.GetComponentInChildren<Renderer>(true).sharedMaterial.color);
            Assert.Equal(new Color(0.8f, 0.5f, 0.2f), bronze.GetComponentInChildren<Renderer>(true).sharedMaterial.color);

            Inventory inv = p.GetInventory();
            (int w, int h) = (inv.m_width, inv.m_height);
            (inv.m_width, inv.m_height) = (inv.m_inventory.Count, 1);   // a full bag
            Assert.StartsWith("No room in your bag", SurferShoes.Give(p));
            // With the bag full, delivery returns null and the shoes stay owed.
            Assert.Null(SurferShoes.TryDeliver(p));
            (inv.m_width, inv.m_height) = (w, h);
            Play.Type("surfprogress set meadows");
            Play.Type("surfsup meadows");
            Play.Frames(150);
            Play.Type("press Escape");
            // Ending the run with Escape brings the delivery within 60 frames.
            Assert.Contains("You earned the Golden Surfer Shoes", Play.Frames(60));
            Assert.Equal(1, inv.CountItems("Golden Surfer Shoes"));
            Assert.StartsWith("You already have", SurferShoes.Give(p));
            // The console spawn does not go through Give's one-pair limit, so a second pair can
            // exist.
            Play.Type("spawn SnakewaySurfer_GoldenShoes");
            Assert.Equal(2, inv.CountItems("Golden Surfer Shoes"));
        }
    }
}
