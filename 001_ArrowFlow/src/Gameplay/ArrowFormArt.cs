/*
 * Builds arrow head and tail polygons in world space from small unit templates chosen by the
 * form's Id, scaling each template X along the tangent and each Y along its normal. Callers size
 * the output array with HeadPointCount or TailPointCount, then Head or Tail fills it in place. The
 * "rounded" form reuses the classic triangle and replaces each of its corners with a sampled
 * curve.
 */
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Gameplay;

internal static class ArrowFormArt
{
    /// <summary>
    /// Head templates use X in head lengths along the tangent, where 0.5 is the tip, and Y in head
    /// halves along the normal.
    /// </summary>
    private static readonly Vector2[] Classic =
    {
        new(0.5f, 0f), new(-0.5f, 1f), new(-0.5f, -1f),
    };

    private static readonly Vector2[] Diamond =
    {
        new(0.5f, 0f), new(0f, 1.1f), new(-0.5f, 0f), new(0f, -1.1f),
    };

    private static readonly Vector2[] Chevron =
    {
        new(0.5f, 0f), new(-0.5f, 1.05f), new(-0.12f, 0f), new(-0.5f, -1.05f),
    };

    /// <summary>
    /// Tail templates are scaled by the stroke width on both axes.
    /// </summary>
    private static readonly Vector2[] DiamondTail =
    {
        new(1f, 0f), new(0f, 0.95f), new(-1f, 0f), new(0f, -0.95f),
    };

    private static readonly Vector2[] ChevronTail =
    {
        new(1f, 0f), new(-1f, 1f), new(-0.3f, 0f), new(-1f, -1f),
    };

    // Rounded has the footprint of the classic point;
    // only its corners come out soft.
    private const int CornerSamples = 4;
    private const float CornerRadiusHalf = 0.45f; // corner rounding, in head halves

    private static bool IsRounded(ArrowForm form) => form.Id == "rounded";

    private static Vector2[] Template(ArrowForm form) => form.Id switch
    {
        "diamond" => Diamond,
        "chevron" => Chevron,
        _ => Classic,
    };

    /// <summary>
    /// Each rounded corner writes CornerSamples + 1 points, so the three classic corners give 3 × 5
    /// = 15 points.
    /// </summary>
    public static int HeadPointCount(ArrowForm form) =>
        IsRounded(form) ? Classic.Length * (CornerSamples + 1) : Template(form).Length;

    public static float ShaftReach(ArrowForm form) => form.Id == "chevron" ? 0.38f : 0f;

    /// <summary>Fills <paramref name="into"/> with the head polygon in world space.</summary>
    public static void Head(ArrowForm form, Vector2 anchor, Vector2 tangent,
            float headLen, float headHalf, Vector2[] into)
    {
        // The normal is the tangent turned a quarter turn, so a tangent that is not unit length
        // scales both axes.
        Vector2 normal = new(-tangent.Y, tangent.X);
        Vector2[] template = Template(form);
        if (!IsRounded(form))
        {
            for (int i = 0; i < template.Length; i++)
            {
                into[i] = anchor + tangent * (template[i].X * headLen)
                    + normal * (template[i].Y * headHalf);
            }
            return;
        }
        Vector2[] corners = new Vector2[template.Length];
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = anchor + tangent * (template[i].X * headLen)
                + normal * (template[i].Y * headHalf);
        }
        int at = 0;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector2 prev = corners[(i + corners.Length - 1) % corners.Length];
            Vector2 next = corners[(i + 1) % corners.Length];
            // The reach is capped at half of the shorter neighbouring edge, so the curves of
            // adjacent corners cannot overlap. For example, headHalf 10 gives a reach of at most
            // 4.5.
            float reach = Mathf.Min(headHalf * CornerRadiusHalf,
                Mathf.Min(corners[i].DistanceTo(prev), corners[i].DistanceTo(next)) * 0.5f);
            Vector2 from = corners[i] + (prev - corners[i]).Normalized() * reach;
            Vector2 to = corners[i] + (next - corners[i]).Normalized() * reach;
            for (int step = 0; step <= CornerSamples; step++)
            {
                float t = step / (float)CornerSamples;
                // Nested lerps evaluate a quadratic Bézier with the corner as its control point,
                // running from `from` at t=0 to `to` at t=1.
                into[at++] = from.Lerp(corners[i], t).Lerp(corners[i].Lerp(to, t), t);
            }
        }
    }

    /// <summary>
    /// Forms other than diamond and chevron return zero here and draw a disc tail sized by
    /// TailDiscRadius.
    /// </summary>
    public static int TailPointCount(ArrowForm form) => form.Id switch
    {
        "diamond" => DiamondTail.Length,
        "chevron" => ChevronTail.Length,
        _ => 0,
    };

    /// <summary>Outer radius of the circular tail, in stroke widths from the endpoint.</summary>
    public static float TailDiscRadius(ArrowForm form) => IsRounded(form) ? 0.7f : 0.5f;

    /// <summary>Fills <paramref name="into"/> with the tail polygon in world space.</summary>
    public static void Tail(ArrowForm form, Vector2 tail, Vector2 tangent, float stroke, Vector2[] into)
    {
        Vector2 normal = new(-tangent.Y, tangent.X);
        // Any form that is not diamond takes the chevron template, so `into` must hold at least
        // four points whenever this runs.
        Vector2[] template = form.Id == "diamond" ? DiamondTail : ChevronTail;
        for (int i = 0; i < template.Length; i++)
        {
            into[i] = tail + tangent * (template[i].X * stroke)
                + normal * (template[i].Y * stroke);
        }
    }
}
