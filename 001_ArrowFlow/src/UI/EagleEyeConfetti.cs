using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// An unequivocal burst of confetti for the Eagle Eye win: small
/// gold/cream/aqua rectangles arcing up and inward from the left and
/// right edges under gravity, in the house style (RouteStyle). A transient
/// celebration overlay that frees itself after ~1.1 s — never touches
/// run state. The rarest win should *look* like one.
/// </summary>
public partial class EagleEyeConfetti : Node2D
{
    private const double Lifetime = 1.0;

    private double _time;
    private Piece[] _pieces = System.Array.Empty<Piece>();

    private struct Piece
    {
        public Vector2 Pos;
        public Vector2 Vel;
        public float RotDeg;
        public float RotSpeed;
        public double LaunchAt;
        public Color Color;
    }

    internal int PieceCount => _pieces.Length;

    public override void _Ready()
    {
        var rng = new System.Random();
        float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        var size = GetViewportRect().Size;
        var palette = new[]
        {
            RouteStyle.LeagueGold, RouteStyle.PanelCream, RouteStyle.Droplet,
        };
        const int perCorner = 9;
        _pieces = new Piece[2 * perCorner];
        for (int i = 0; i < _pieces.Length; i++)
        {
            bool right = i >= perCorner; // second edge: mirror the throw
            float angle = Mathf.DegToRad(Range(15f, 50f)); // fanned, fairly high
            float speed = Range(260f, 380f);
            float y = size.Y * 0.45f + Range(-1f, 1f) * 40f;
            _pieces[i] = new Piece
            {
                Pos = new Vector2(right ? size.X : 0f, y),
                Vel = new Vector2((right ? -1f : 1f) * Mathf.Cos(angle), -Mathf.Sin(angle)) * speed,
                RotDeg = Range(0f, 360f),
                RotSpeed = Range(-360f, 360f),
                LaunchAt = right ? 0.12 : 0f,
                Color = palette[i % palette.Length],
            };
        }
    }

    public override void _Process(double delta)
    {
        Step(delta);
        QueueRedraw();
    }

    internal void Step(double dt)
    {
        _time += dt;
        float drag = Mathf.Exp(-3f * (float)dt); // frame-rate-independent decay
        for (int i = 0; i < _pieces.Length; i++)
        {
            ref var p = ref _pieces[i];
            // Pieces that have not launched yet neither move nor rotate, which keeps the delayed
            // edge frozen at its start position.
            if (_time < p.LaunchAt) continue;
            // Drag is applied to the velocity before gravity is added. At 60 fps the drag factor
            // is about exp(-0.05) ≈ 0.951, so each frame keeps about 95% of the old velocity and
            // adds about 6.3 px/s of downward speed.
            p.Vel = p.Vel * drag + new Vector2(0f, 380f * (float)dt); // gravity, strong drag
            p.Pos += p.Vel * (float)dt;
            p.RotDeg += p.RotSpeed * (float)dt;
        }
        // The 0.12 matches the right edge's launch delay, so the node is freed only once the later
        // pieces have also reached the end of their one-second life.
        if (_time >= Lifetime + 0.12) QueueFree();
    }

    public override void _Draw()
    {
        const float half = 1.5f;
        const float longHalf = 3.5f;
        foreach (var p in _pieces)
        {
            // Age is measured from each piece's own launch, so right-edge pieces fade 0.12 s later
            // than left-edge pieces.
            float age = (float)(_time - p.LaunchAt) / (float)Lifetime;
            if (age < 0f || age >= 1f) continue;
            // Pieces stay fully opaque for the first 40% of their life, then fade linearly to
            // zero. For example, age 0.7 gives alpha 0.5.
            float alpha = age < 0.4f ? 1f : 1f - (age - 0.4f) / 0.6f;
            float rad = Mathf.DegToRad(p.RotDeg);
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            // Thin rectangle corners, rotated (flutter).
            var corners = new[]
            {
                p.Pos + Rot(new Vector2(-half, -longHalf)),
                p.Pos + Rot(new Vector2( half, -longHalf)),
                p.Pos + Rot(new Vector2( half,  longHalf)),
                p.Pos + Rot(new Vector2(-half,  longHalf)),
            };
            var c = p.Color;
            c.A = p.Color.A * 0.55f * alpha;
            DrawColoredPolygon(corners, c);
            continue;

            // This local function captures this piece's cos and sin. It is declared after the
            // continue only because local functions are hoisted.
            Vector2 Rot(Vector2 v) => new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }
    }
}
