using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;



/// <summary>
/// Shield Guardian coat: the shop's shield refill row, the activity-feed
/// reward medallion on its inset pad and the hearts-bar shield crest, drawn
/// over the palette background. Hosted by ShieldGuardianShot.
/// </summary>
public partial class ShieldRowsProbe : Control
{
    public override void _Ready()
    {
        // The shop row is a real child control, while the pad, medallion and crest below are drawn
        // by hand in _Draw.
        AddChild(new ShopConsumableRow
        {
            Consumable = Consumable.Shield,
            Position = new Vector2(24, 40),
            Size = new Vector2(672, 104)
        });
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
        // The feed medallion on its PanelInset pad.
        DrawRect(new Rect2(new Vector2(24, 180), new Vector2(120, 120)), RouteStyle.PanelInset);
        // The medallion is centred on the 120x120 pad: 24 + 60 = 84 and 180 + 60 = 240.
        SeasonPassScreen.DrawRewardArt(this, new SeasonRewardBody { Kind = "shields", Amount = 1 }, new Vector2(84, 240), 96);

        HeartsBar.DrawShieldCrest(this, new Vector2(260, 240), 75, 1f);
    }
}
