using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        private void CheckArrowTrail()
        {
            // The effect catalog: Arrow Trail is coin-priced; an id that is not there does not exist.
            ArrowEffect trail = ArrowEffect.Find("arrow-trail");
            Check(trail != null && trail.PriceCoins == 400 && ArrowEffect.Find("nope") == null
                  && ArrowEffect.Default.PriceCoins == 0,
                "arrow trail: the catalog sells Arrow Trail for coins; unknown ids are not for sale");
            Check(ArrowEffect.Resolve("nope") == ArrowEffect.Default,
                "arrow trail: an unknown id resolves to no effect");
            using FakeEconomy economy = new FakeEconomy { Coins = 500 };
            // The wallet is refreshed against the fake economy before the shop is built, so the
            // shop reads the faked 500 coins.
            OnlineEconomy.RefreshWallet(null);

            // The shop lists Effects. Rows live in the shop's "item" section; the unowned trail row
            // is hidden, an owned row is wearable.
            ShopPanel shop = new ShopPanel();
            AddChild(shop);
            // This walks the shop's child layout by index to reach the item section; reordering
            // the shop's children breaks this lookup.
            VBoxContainer itemSec = shop.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
            ShopEffectRow row = itemSec.GetChildren().OfType<ShopEffectRow>().First(r => r.Effect.Id == "arrow-trail");
            ShopEffectRow none = itemSec.GetChildren().OfType<ShopEffectRow>().First(r => r.Effect.Id == "none");
            Check(!Cosmetics.Instance.IsEffectOwned("arrow-trail") && !Cosmetics.Instance.TrailEquipped,
                "arrow trail: not owned and not equipped on a fresh profile");

            // At this point the trail is unowned, so the row is expected to be hidden and the tap
            // must not reach the economy's purchase call.
            row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);     // unowned effect: the tap sends nothing
            Check(!Cosmetics.Instance.IsEffectOwned("arrow-trail")
                  && economy.CountCalls("purchase") == 0 && !row.Visible,
                "arrow trail: the shop list never sells it (hidden until owned, a tap sends nothing)");
            GrantLook(economy, "effect:arrow-trail");                               // "server" grants it
            row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);     // wear it
            // Coins staying at 500 shows that wearing a granted effect does not charge the
            // 400-coin catalog price.
            Check(Cosmetics.Instance.IsEffectOwned("arrow-trail") && Cosmetics.Instance.TrailEquipped && row.Visible
                  && Progress.Instance.Coins == 500,
                "arrow trail: once owned its row shows and a tap wears it");
            none.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);    // None turns it off
            Check(Cosmetics.Instance.IsEffectOwned("arrow-trail") && !Cosmetics.Instance.TrailEquipped,
                "arrow trail: equipping None turns it off but keeps ownership");
            row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);     // back on, still free
            Check(Cosmetics.Instance.TrailEquipped && Progress.Instance.Coins == 500, "arrow trail: re-equip is free");

            row.GetChild<Button>(1).EmitSignal(BaseButton.SignalName.Pressed);     // the row's Preview
            Check(shop.GetChildren().OfType<ShopPreviewScreen>().Any(p => p.Effect?.Id == "arrow-trail"),
                "arrow trail: the row's Preview opens the effect preview");

            // The owned effect and the equipped choice are saved with the rest of the cosmetics.
            Cosmetics.CosmeticsData reread = JsonSerializer.Deserialize(
                JsonSerializer.Serialize(new Cosmetics.CosmeticsData { OwnedEffectIds = new List<string> { "none", "arrow-trail" },
                                                                       EquippedEffectId = "arrow-trail" },
                                         ArrowFlowJsonContext.Default.CosmeticsData),
                ArrowFlowJsonContext.Default.CosmeticsData);
            Check(reread != null && reread.EquippedEffectId == "arrow-trail"
                  && reread.OwnedEffectIds.Contains("arrow-trail"),
                "arrow trail: owned/equipped effect survive the save round-trip");

            // Server apply: an effect the server does not list is no longer owned and un-wears.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            Check(!Cosmetics.Instance.IsEffectOwned("arrow-trail") && !Cosmetics.Instance.TrailEquipped,
                "arrow trail: gone from the server's list, gone here (equipped falls back to None)");
            shop.QueueFree();
            // Shop and economy state is reset so the in-play checks below start from caches this
            // section left behind.
            ResetEconomyCaches();

            // In play: an equipped Arrow Trail leaves a trail — but only on the dismissal.
            ArrowVisual piece = TrailPiece(ArrowEffect.Find("arrow-trail"));
            AddChild(piece);
            // Stepping a resting piece first shows that time passing alone does not produce a
            // wake; only an exit may.
            piece.Step(0.05f);
            Check(!piece.WakeVisible, "arrow trail: a resting piece has no wake");
            piece.BeginExit(false);
            // Exactly one wake per exit; a second wake node would mean the exit started the effect
            // twice.
            Check(piece.GetChildren().OfType<ArrowWake>().Count() == 1, "arrow trail: an exit starts exactly one wake");
            // The wake shows during the exit; once the exit settles it has faded out.
            bool sawWake = false;
            // The 600-step cap bounds the loop to ten simulated seconds at 60 steps a second, so
            // an exit that never finishes fails the checks below instead of hanging the test.
            for (int i = 0; i < 600 && !piece.ExitFinished; i++) { piece.Step(1f / 60f); sawWake |= piece.WakeVisible; }
            Check(sawWake, "arrow trail: the wake is visible while the piece exits");
            Check(piece.ExitFinished && !piece.WakeVisible, "arrow trail: by the time the exit finishes the wake has faded out");
            piece.QueueFree();

            // The shake (blocked tap), the entrance animation and unequipped exits are wake-free.
            ArrowVisual shaky = TrailPiece(ArrowEffect.Find("arrow-trail"));
            AddChild(shaky);
            shaky.BeginShake();
            for (int i = 0; i < 30; i++) shaky.Step(1f / 60f);
            Check(!shaky.WakeVisible && !shaky.GetChildren().OfType<ArrowWake>().Any(),
                "arrow trail: a blocked tap (shake) gets no trail");
            shaky.QueueFree();
            ArrowVisual entering = TrailPiece(ArrowEffect.Find("arrow-trail"));
            AddChild(entering);
            entering.BeginEnter(0);
            for (int i = 0; i < 10; i++) entering.Step(1f / 60f);
            Check(!entering.WakeVisible, "arrow trail: the entrance animation gets no trail");
            entering.QueueFree();
            ArrowVisual bonus = TrailPiece(null);                     // an unequipped piece
            AddChild(bonus);
            bonus.BeginExit(false);
            for (int i = 0; i < 12; i++) bonus.Step(1f / 60f);
            Check(!bonus.WakeVisible && !bonus.GetChildren().OfType<ArrowWake>().Any(),
                "arrow trail: not equipped -> the exit has no wake node at all");
            // Drain the plain exit first, to compare its length with the equipped run below.
            int elapsed = 12;
            while (!bonus.ExitFinished && elapsed < 600) { bonus.Step(1f / 60f); elapsed++; }
            bonus.QueueFree();
            // Ownership must be granted before equipping, since the empty server list applied
            // earlier removed the effect.
            Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("effect", "arrow-trail", 0, 0) });
            Cosmetics.Instance.EquipEffect("arrow-trail");
            // The piece itself carries no effect, so a wake here can only come from the profile's
            // equipped choice set just above, not from the piece's own effect.
            ArrowVisual trailed = TrailPiece(null);                   // an equipped Arrow Trail over an otherwise plain piece
            AddChild(trailed);
            trailed.BeginExit(false);
            for (int i = 0; i < 12; i++) trailed.Step(1f / 60f);
            Check(trailed.WakeVisible, "arrow trail: equipped -> a board piece leaves a wake");
            int extra = 12;
            while (!trailed.ExitFinished && extra < 600) { trailed.Step(1f / 60f); extra++; }
            // An equipped exit takes longer than a plain one, but only by a short beat.
            Check(extra > elapsed && extra - elapsed < 30,
                "arrow trail: the wake lingers only a short beat (under half a second) past the plain exit");
            trailed.QueueFree();
            ResetEconomyCaches();

            // The shop preview runs the sample arrows off the same exit, so the effect is visible there.
            ShopPreviewScreen preview = new ShopPreviewScreen { Effect = trail };
            AddChild(preview);
            int maxWakes = 0;
            // The 3.3 s window has to cover at least one round of sample-arrow exits so a wake can
            // be observed; the maximum is kept because wakes appear and fade within the window.
            for (double t = 0; t < 3.3; t += AmbientFrame) { preview.StepForTest(AmbientFrame); maxWakes = Math.Max(maxWakes, preview.WakeCountForTest); }
            Check(maxWakes > 0, "arrow trail: the shop preview auto-exits the sample arrows with the wake showing");
            // ...and the loop restarts with fresh, wake-free pieces once a round's exits settle.
            for (double t = 0; t < 0.3; t += AmbientFrame) preview.StepForTest(AmbientFrame);
            // This reads the count only at the end of the extra stepping, so it checks the state
            // after the restart rather than every frame.
            Check(preview.WakeCountForTest == 0, "arrow trail: the preview loop restarts with fresh, wake-free pieces");
            preview.QueueFree();
        }
    }
}
