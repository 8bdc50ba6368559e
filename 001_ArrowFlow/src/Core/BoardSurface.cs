using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// A constant colour overlay painted beneath every cell of the board.
/// Declarative — the renderer resolves a surface's Id to its BaseColor.
/// </summary>
public sealed record BoardSurface(string Id, string Name, int PriceCoins, Color BaseColor)
{
    /// <summary>The no-overlay baseline — everything else is relative to this.</summary>
    public static readonly BoardSurface Default = new(DefaultId, "Default", 0, new Color(0, 0, 0, 0));

    public static IReadOnlyList<BoardSurface> Catalog => All;

    /// <summary>
    /// Unknown ids fall back to Default, the fully transparent overlay, so nothing is painted.
    /// </summary>
    public static BoardSurface Resolve(string id) =>
        Array.Find(All, s => s.Id == id) ?? Default;

    /// <summary>
    /// Returns null for an unlisted id, unlike Resolve.
    /// </summary>
    public static BoardSurface Find(string id) => Array.Find(All, s => s.Id == id);

    /// <summary>The default (unset/unowned-fallback) surface id.</summary>
    public const string DefaultId = "default";

    /// <summary>
    /// The id of the set-bonus surface.
    /// </summary>
    public const string SetBonusId = "gilded";

    /// <summary>
    /// This array must be declared after Default, since static fields initialise in textual order
    /// and Default would otherwise be null here.
    /// </summary>
    private static readonly BoardSurface[] All =
    {
        Default,
        new("oak", "Oak", 200, new Color("#8A6B4A")),
        new("slate", "Slate", 300, new Color("#4E5861")),
        new("marble", "Marble", 450, new Color("#C9CBD4")),
        new("obsidian", "Obsidian", 600, new Color("#221F26")),
        new(SetBonusId, "Gilded", 750, new Color("#3A3226")),
    };
}
