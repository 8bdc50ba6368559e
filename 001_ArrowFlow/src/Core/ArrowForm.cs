/*
 * Holds the fixed catalog of purchasable arrow forms and looks them up by id, either falling back
 * to the free classic form or returning null.
 */
using System;
using System.Collections.Generic;

namespace ArrowFlow.Core;

/// <summary>
/// An arrow form sold in the shop.
/// </summary>
public sealed record ArrowForm(string Id, string Name, int PriceCoins)
{
    /// <summary>
    /// Keep above All: static fields initialize in text order, so All would otherwise start with
    /// null.
    /// </summary>
    public static readonly ArrowForm Default = new(DefaultId, "Classic", 0);

    public static IReadOnlyList<ArrowForm> Catalog => All;

    public static ArrowForm Resolve(string id) =>
        Array.Find(All, f => f.Id == id) ?? Default;

    /// <summary>
    /// Unlike Resolve, an unknown id gives null.
    /// </summary>
    public static ArrowForm Find(string id) => Array.Find(All, f => f.Id == id);

    public const string DefaultId = "classic";

    public const string DiamondId = "diamond";

    public const string ChevronId = "chevron";

    public const string RoundedId = "rounded";

    public static string Category => FormsCategory;

    private const string FormsCategory = "Arrow Forms";

    private static readonly ArrowForm[] All =
    {
        Default,
        new(DiamondId, "Diamond", 250),
        new(ChevronId, "Chevron", 250),
        new(RoundedId, "Rounded", 300),
    };
}
