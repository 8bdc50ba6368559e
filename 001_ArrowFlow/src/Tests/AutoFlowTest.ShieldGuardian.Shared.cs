using System;
using System.Linq;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.ShieldGuardian.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest
{
    private static float Luminance(Color c)
    {
        // This is the sRGB decode to linear light. Channels at or below 0.04045 scale linearly,
        // and brighter ones follow the 2.4 power curve, so 0.5 decodes to about 0.214.
        float Lin(float v) => v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        // Relative luminance weights green most and blue least. White gives 1 and black gives 0.
        return 0.2126f * Lin(c.R) + 0.7152f * Lin(c.G) + 0.0722f * Lin(c.B);
    }

    private static float Contrast(Color a, Color b)
    {
        float la = Luminance(a), lb = Luminance(b);
        // The ratio runs from 1 to 21 whichever colour is passed first. The +0.05 keeps black from
        // dividing by zero, so white against black is 1.05 / 0.05 = 21.
        return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
    }

    private static ShopPanel OpenShop(Node parent)
    {
        var panel = new ShopPanel();
        parent.AddChild(panel);
        return panel;
    }
}
