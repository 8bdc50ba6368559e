/*
 * Spawns and simulates the particle trail of one departing arrow. Advance emits particles at
 * evenly spaced points along the distance travelled, then ages and moves every live one. Splash,
 * called at impact, adds a fan of fragments and a style-specific splash or bursts. Every slot
 * comes from Take, which respects both this instance's fixed array and a limit shared by all
 * instances through a static counter, so Live and the static total must always change together.
 * One xorshift state seeded in the constructor drives all randomness, so Reset followed by the
 * same Advance and Splash calls replays the same frames.
 */
using System;

namespace ArrowFlow.Core;

/// <summary>离场箭头的尾迹粒子：沿路径按间距发射，落点可弹开破片与水花/光芒。</summary>
/// <remarks>
/// 粒子是值类型、数组定长——零分配。
/// 生灭：路径走到发射间隔时发；寿命到了则死。
/// 全局封顶 144。
/// </remarks>
public sealed class ExitTrailFx
{
    public enum Shape : byte
    {
        Bead, Splash, Bubble, Glint, Ember, Spark, Burst,
        Coin, Bill, Flame, Pixel, Confetti, SoapBubble, Petal, Flake,
    }

    /// <summary>
    /// Particles are edited in place through refs. Alive marks an occupied slot, and a particle
    /// dies when Age reaches Life. Age counts up from zero, or from a negative delay for bursts.
    /// Phase offsets the sideways sway.
    /// </summary>
    public struct Particle
    {
        public bool Alive;
        public Shape Kind;
        public float X;
        public float Y;
        public float VX;
        public float VY;
        public float Age;
        public float Life;
        public float Size;
        public float Phase;
    }

    /// <summary>全局粒子封顶。</summary>
    public const int GlobalCap = 144;

    /// <summary>
    /// Shared by every instance: each successful Take adds one, and each death or Release
    /// subtracts. Once it reaches GlobalCap, no trail can spawn until some particle dies.
    /// </summary>
    static int _liveTotal;
    public static int LiveTotal => _liveTotal;

    readonly float _cell;
    readonly float _lifeSec;
    readonly bool _reduced;
    readonly float _emitSpanPx;
    readonly int _emitTotal;
    // 按强度档定下的尺寸缩放与破片份数。
    readonly float _sizeScale;
    readonly int _popBits;
    /// <summary>
    /// Kept unchanged so Reset can restore _rng to it.
    /// </summary>
    readonly uint _seed;
    uint _rng;
    /// <summary>
    /// Counts path emissions so far, which is also the index of the next one that Advance checks
    /// against the spacing thresholds.
    /// </summary>
    int _emitted;
    /// <summary>
    /// Makes Splash a one-shot until Reset.
    /// </summary>
    bool _splashed;

    public ExitTrailStyle Style { get; }
    public Particle[] Particles { get; }

    /// <summary>本箭头尚存的粒子数。</summary>
    public int Live { get; private set; }

    public bool Reduced => _reduced;
    /// <summary>按强度缩放后的真实寿命（秒）。</summary>
    public float LifeSec => _lifeSec;
    /// <summary>本趟计划发射总数（按档缩放后）。</summary>
    public int EmitTotal => _emitTotal;
    /// <summary>破片份数（强度档不开边缘破片时为 0）。</summary>
    public int PopBits => _popBits;

    /// <summary>同种子同参数可逐帧复算；seed 为 0 时换用固定种子。</summary>
    public ExitTrailFx(ExitTrailStyle style, uint seed, float cellPx, float lifeSec, bool reducedMotion,
        float emitSpanPx, int strengthNotch = 1)
    {
        // Reduced motion ignores the chosen notch and uses notch 1, so counts, life and size stay
        // at base values and edge pops are off.
        var st = TrailStrength.ForNotch(reducedMotion ? 1 : strengthNotch);

        Style = style;
        _cell = cellPx;
        _lifeSec = lifeSec * st.LifeScale;
        _reduced = reducedMotion;
        _emitSpanPx = emitSpanPx;
        _sizeScale = st.SizeScale;
        _popBits = st.EdgePop ? TrailStrength.PopBits(style.Kind) : 0;
        // A zero xorshift state would stay zero forever, so a zero seed is replaced by a fixed
        // nonzero one.
        _seed = _rng = seed == 0 ? 0x9E3779B9u : seed;

        var emits = (int)MathF.Round(style.Emits * st.Bits);
        // Plans one emission per EmitEveryCells cells of path, scaled by Bits and kept between 2
        // and the scaled Emits. For example, a Droplet at notch 1 with a 40 px cell and a 200 px
        // span gives 200 / 40 / 0.5 = 10, clamped to 8.
        var planned = Math.Clamp((int)MathF.Round(
            emitSpanPx / cellPx / style.EmitEveryCells * st.Bits), 2, emits);

        // 降动时发射数压到 Emits 的三分之一（至少 2）。
        _emitTotal = reducedMotion ? Math.Min(planned, Math.Max(2, style.Emits / 3)) : planned;
        // Sized for the scaled pool plus room for the pop fragments; a Droplet at notch 4 gets
        // ceil(14 × 2.5) + 8 = 43 slots.
        Particles = new Particle[(int)MathF.Ceiling(style.Pool * st.Bits) + _popBits];
    }

    /// <summary>
    /// Advances the xorshift state and maps its low 24 bits onto [lo, hi), so hi itself is never
    /// returned.
    /// </summary>
    float Range(float lo, float hi)
    {
        _rng ^= _rng << 13;
        _rng ^= _rng >> 17;
        _rng ^= _rng << 5;
        return lo + (hi - lo) * ((_rng & 0xFFFFFF) / (float)0x1000000);
    }

    /// <summary>推进一帧。<paramref name="travelPx"/> 是沿路走过的累计距离。</summary>
    public void Advance(float dt, float travelPx, float tx, float ty, float dx, float dy)
    {
        // The n-th emission fires once travel passes the middle of the n-th of _emitTotal equal
        // slices of the span. With a 200 px span and 4 emissions the thresholds are 25, 75, 125
        // and 175 px, and a large jump in travelPx fires several in one frame.
        while (_emitted < _emitTotal && travelPx >= _emitSpanPx * (_emitted + 0.5f) / _emitTotal)
        {
            Emit(_emitted++, tx, ty, dx, dy);
        }

        for (var j = 0; j < Particles.Length; j++)
        {
            ref var p = ref Particles[j];
            if (!p.Alive) continue;

            p.Age += dt;
            // Dying frees the slot and must decrement both counters to stay in step with Take.
            if (p.Age >= p.Life)
            {
                p.Alive = false;
                Live--;
                _liveTotal--;
                continue;
            }

            // Under reduced motion, and always for splash, glint and burst shapes, the particle
            // only ages. Skipping here also skips the position update below, so it stays where it
            // spawned.
            if (_reduced || p.Kind is Shape.Splash or Shape.Glint or Shape.Burst) continue;

            switch (p.Kind)
            {
                case Shape.Bead or Shape.Flame:
                {
                    // Velocity decays at 3.2 per second, clamped so a long frame cannot flip its
                    // sign; at 1/60 s each frame keeps about 94.7%.
                    var damp = MathF.Max(0, 1 - 3.2f * dt);
                    p.VX *= damp; p.VY *= damp;
                    break;
                }
                case Shape.Coin:
                    // Constant acceleration of 6 cells per second squared toward +y pulls coins
                    // back after their upward throw.
                    p.VY += 6 * _cell * dt;
                    break;
                case Shape.Confetti:
                    p.VY += 4.5f * _cell * dt;
                    p.VX *= MathF.Max(0, 1 - 2f * dt);
                    break;
                case Shape.Spark or Shape.Pixel:
                    break;
                default:
                    // The remaining kinds drift sideways with a sine of period 2π/7 seconds,
                    // offset by each particle's Phase so neighbours do not sway in unison.
                    p.X += MathF.Sin(p.Phase + p.Age * 7) * 0.35f * _cell * dt;
                    break;
            }

            p.X += p.VX * dt;
            p.Y += p.VY * dt;
        }
    }

    /// <summary>冲击——毁灭的瞬间。<paramref name="dx"/><paramref name="dy"/> 是飞行方向。</summary>
    public void Splash(float x, float y, float dx, float dy)
    {
        // Only the first impact per run has effect; Reset clears the flag.
        if (_splashed) return;
        _splashed = true;

        // Fragments go first, so they claim free slots before the splash or bursts.
        Pop(x, y, dx, dy);

        switch (Style.Kind)
        {
            case TrailKind.Droplet:
            {
                // 水花延续飞行力——迎面扑来，不是向四方炸散。
                if (Take() is int i)
                    Particles[i] = new() { Alive = true, Kind = Shape.Splash, X = x, Y = y,
                        VX = dx, VY = dy, Life = _lifeSec * 0.9f, Size = _cell };
                break;
            }
            case TrailKind.Crown:
                Burst(x, y, 0.5f, 0f);
                // The second, larger ring starts 0.08 s later; reduced motion keeps only the
                // first.
                if (!_reduced) Burst(x, y, 0.75f, 0.08f);
                break;
            case TrailKind.Fireworks:
                Burst(x, y, 0.42f, 0f);
                if (!_reduced)
                    Burst(x - (dx * 0.55f + dy * 0.45f) * _cell, y - (dy * 0.55f - dx * 0.45f) * _cell, 0.3f, 0.09f);
                break;
        }
    }

    /// <summary>
    /// Age starts at minus the delay and Life is cut by the same delay, so every burst dies 0.95 ×
    /// life seconds after Splash whatever its delay. A full pool or the global cap silently drops
    /// it.
    /// </summary>
    void Burst(float x, float y, float sizeCells, float delaySec)
    {
        if (Take() is not int i) return;
        Particles[i] = new()
        {
            Alive = true, Kind = Shape.Burst, X = x, Y = y,
            Size = _cell * sizeCells, Phase = Range(0, 6.2831855f), Age = -delaySec,
            Life = _lifeSec * 0.95f - delaySec,
        };
    }

    /// <summary>落点弹开破片——沿入射方向扇出，寿命短。</summary>
    void Pop(float x, float y, float dx, float dy)
    {
        // The fan is centred on the incoming heading, in radians.
        var heading = MathF.Atan2(dy, dx);

        for (var k = 0; k < _popBits; k++)
        {
            // Emit supplies the style's shape, size and position; the loop then overrides velocity
            // and shortens life to 60%. A failed slot ends the loop, since no particle dies during
            // this call, so later attempts would fail too.
            var i = Emit(k, x, y, dx, dy);
            if (i < 0) break;
            ref var p = ref Particles[i];

            // Spreads the fragments evenly over 1.8 radians, from heading − 0.9 for k = 0 to
            // heading + 0.9 for the last, plus ±0.15 jitter. Max avoids dividing by zero when
            // there is a single fragment.
            var fan = heading + (k / (float)Math.Max(1, _popBits - 1) - 0.5f) * 1.8f + Range(-0.15f, 0.15f);
            var sp = Range(0.8f, 1.4f) * _cell;
            p.VX = MathF.Cos(fan) * sp;
            p.VY = MathF.Sin(fan) * sp;
            p.Life *= 0.6f;
        }
    }

    /// <returns>新粒子的池下标，或池满为 -1。</returns>
    int Emit(int index, float tx, float ty, float dx, float dy)
    {
        // Takes the slot before drawing any random number, so a full pool leaves the random
        // sequence unchanged.
        if (Take() is not int i) return -1;

        // (px, py) is the flight direction turned a quarter turn, used for sideways spread.
        var (px, py) = (-dy, dx);
        var cell = _cell;
        // Multiplying velocities by calm pins most particles in place under reduced motion.
        var calm = _reduced ? 0f : 1f;

        var p = new Particle { Alive = true, X = tx, Y = ty, Phase = Range(0, 6.2831855f), Life = _lifeSec * Range(0.55f, 1f) };

        switch (Style.Kind)
        {
            case TrailKind.Droplet:
            {
                p.Kind = Shape.Bead;
                p.Size = cell * Range(0.07f, 0.12f);
                // Even indices spray to one side and odd indices to the other, alternating along
                // the path.
                var side2 = (index & 1) == 0 ? 1f : -1f;
                var v2 = Range(1.6f, 2.6f) * cell * calm;
                p.VX = px * side2 * v2 - dx * 0.4f * cell * calm;
                p.VY = py * side2 * v2 - dy * 0.4f * cell * calm;
                break;
            }

            case TrailKind.Champagne:
                // Every third emission (indices 2, 5, 8, …) becomes a stationary glint, unless
                // motion is reduced.
                if (index % 3 == 2 && !_reduced)
                {
                    p.Kind = Shape.Glint;
                    p.Size = cell * Range(0.14f, 0.2f);
                    p.Life = _lifeSec * Range(0.3f, 0.45f);
                }
                else
                {
                    p.Kind = Shape.Bubble;
                    p.Size = cell * Range(0.06f, 0.11f);
                    p.VX = Range(-0.1f, 0.1f) * cell * calm;
                    p.VY = -Range(1.3f, 2.2f) * cell * calm;
                }
                break;

            case TrailKind.Ember:
                if (index % 3 == 2 && !_reduced)
                {
                    // 火花从中后段抽出，向上飞散
                    p.Kind = Shape.Spark;
                    p.Size = cell * Range(0.14f, 0.22f);
                    p.Life = _lifeSec * Range(0.4f, 0.6f);
                    p.VX = Range(-0.5f, 0.5f) * cell;
                    p.VY = -Range(1.6f, 2.4f) * cell;
                }
                else
                {
                    p.Kind = Shape.Ember;
                    p.Size = cell * Range(0.05f, 0.09f);
                    p.VX = Range(-0.15f, 0.15f) * cell * calm;
                    p.VY = -Range(0.9f, 1.6f) * cell * calm;
                }
                break;

            case TrailKind.Fireworks:
                // 火星逆飞行方向后拖、并左右散开
                p.Kind = Shape.Spark;
                p.Size = cell * Range(0.1f, 0.16f);
                p.Life = _lifeSec * Range(0.4f, 0.6f);
                p.VX = (Range(-0.3f, 0.3f) * cell - dx * 0.4f * cell) * calm;
                p.VY = (Range(0.8f, 1.3f) * cell - dy * 0.4f * cell) * calm;
                break;

            case TrailKind.Coins:
            {
                p.Kind = Shape.Coin;
                p.Size = cell * Range(0.09f, 0.13f);
                var side = (index & 1) == 0 ? 1f : -1f;
                p.VX = (px * side * Range(0.4f, 0.9f) - dx * 0.4f) * cell * calm;
                p.VY = (py * side * Range(0.4f, 0.9f) - dy * 0.4f - Range(1.6f, 2.3f)) * cell * calm;
                break;
            }

            case TrailKind.Cash:
                p.Kind = Shape.Bill;
                p.Size = cell * Range(0.13f, 0.17f);
                p.VX = (Range(-0.3f, 0.3f) - dx * 0.5f) * cell * calm;
                p.VY = (Range(0.3f, 0.7f) - dy * 0.5f) * cell * calm;
                break;

            case TrailKind.Comet:
                if (index % 3 == 2 && !_reduced)
                {
                    p.Kind = Shape.Spark;
                    p.Size = cell * Range(0.12f, 0.2f);
                    p.Life = _lifeSec * Range(0.5f, 0.7f);
                    var side = (index & 1) == 0 ? 1f : -1f;
                    // Sparks fly backward from the flight and out to alternating sides. They are
                    // not multiplied by calm, since this branch runs only when motion is not
                    // reduced.
                    p.VX = (-dx * Range(1.4f, 2f) + px * side * Range(0.6f, 1.1f)) * cell;
                    p.VY = (-dy * Range(1.4f, 2f) + py * side * Range(0.6f, 1.1f)) * cell;
                }
                else
                {
                    p.Kind = Shape.Flame;
                    p.Size = cell * Range(0.12f, 0.17f);
                    var drag = Range(1.3f, 2f) * cell * calm;
                    p.VX = -dx * drag;
                    p.VY = -dy * drag;
                }
                break;

            case TrailKind.Pixel:
                p.Kind = Shape.Pixel;
                // Bit 1 of the index picks the size in pairs: indices 0 and 1 are small, 2 and 3
                // large, and so on.
                p.Size = cell * ((index & 2) == 0 ? 0.09f : 0.13f);
                p.VX = (Range(-0.3f, 0.3f) - dx * Range(0.2f, 0.6f)) * cell * calm;
                p.VY = (Range(-0.3f, 0.3f) - dy * Range(0.2f, 0.6f)) * cell * calm;
                break;

            case TrailKind.Confetti:
                p.Kind = Shape.Confetti;
                p.Size = cell * Range(0.11f, 0.15f);
                p.VX = (px * Range(-0.9f, 0.9f) - dx * 0.3f) * cell * calm;
                p.VY = (py * Range(-0.9f, 0.9f) - Range(1.8f, 2.5f)) * cell * calm;
                break;

            case TrailKind.Bubbles:
                p.Kind = Shape.SoapBubble;
                p.Size = cell * Range(0.13f, 0.19f);
                p.Life = _lifeSec * Range(0.75f, 1f);
                p.VX = Range(-0.1f, 0.1f) * cell * calm;
                p.VY = -Range(0.6f, 1f) * cell * calm;
                break;

            case TrailKind.Petals:
                p.Kind = Shape.Petal;
                p.Size = cell * Range(0.1f, 0.14f);
                p.VX = (Range(-0.3f, 0.3f) - dx * 0.4f) * cell * calm;
                p.VY = (Range(0.3f, 0.6f) - dy * 0.4f) * cell * calm;
                break;

            case TrailKind.Crown:
                // Odd indices alternate into glints.
                if (index % 2 == 1 && !_reduced)
                {
                    p.Kind = Shape.Glint;
                    p.Size = cell * Range(0.12f, 0.18f);
                    p.Life = _lifeSec * Range(0.35f, 0.5f);
                }
                else
                {
                    p.Kind = Shape.Ember;
                    p.Size = cell * Range(0.05f, 0.08f);
                    p.VX = Range(-0.12f, 0.12f) * cell * calm;
                    p.VY = -Range(0.7f, 1.2f) * cell * calm;
                }
                break;

            case TrailKind.Frost:
                p.Kind = Shape.Flake;
                p.Size = cell * Range(0.09f, 0.13f);
                p.VX = Range(-0.15f, 0.15f) * cell * calm;
                p.VY = Range(0.3f, 0.6f) * cell * calm;
                break;
        }

        // A jitter of up to 0.08 cells across the path keeps particles from lining up exactly.
        p.X += px * Range(-0.08f, 0.08f) * cell;
        p.Y += py * Range(-0.08f, 0.08f) * cell;
        // Strength-notch scaling applies after each style has picked its size.
        p.Size *= _sizeScale;

        Particles[i] = p;
        return i;
    }

    /// <summary>
    /// Finds the first free slot and counts it as live in both counters at once, so the caller must
    /// fill it. Returns null when the global cap is reached or every slot is in use.
    /// </summary>
    int? Take()
    {
        if (_liveTotal >= GlobalCap) return null;
        for (var j = 0; j < Particles.Length; j++)
        {
            if (Particles[j].Alive) continue;
            Live++;
            _liveTotal++;
            return j;
        }
        return null;
    }

    /// <summary>回到发射前的初态，同种子可从头逐帧重演。</summary>
    public void Reset()
    {
        // Freeing before restoring the seed returns the global count to where it was before this
        // trail spawned.
        Release();
        _emitted = 0;
        _splashed = false;
        _rng = _seed;
    }

    public void Release()
    {
        for (var j = 0; j < Particles.Length; j++) Particles[j].Alive = false;
        // Subtracting this instance's Live removes exactly its share of the global count.
        _liveTotal -= Live;
        Live = 0;
    }

    /// <summary>某形状粒子在寿命分数 <paramref name="f"/>(0..1) 处的光度系数。</summary>
    public static float AlphaOf(Shape kind, float f) =>
        kind switch
        {
            Shape.Splash => 1f - f,
            Shape.Glint => MathF.Sin(MathF.PI * f),
            Shape.Pixel => 1f - MathF.Floor(f * 4) / 4,
            Shape.SoapBubble => 1f - 0.4f * f * f,
            _ => 1f - f * f,
        };
}
