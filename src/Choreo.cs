using System;
using System.Collections.Generic;

namespace LunarSaver
{
    // Per-instance choreography: three scenes.
    //
    //   0 LANES    coin lanes drifting in alternating directions
    //   1 DRAGONS  four dragons chasing along the screen;
    //              a flock of lit coins trails each one
    //   2 QUILT    the grid of lanterns weaving a coin pattern, with
    //              landmark coins running a loop over it
    //
    // Scene state lives in two pose buffers (a = outgoing, b = incoming); each
    // frame every instance is derived from both, so cross-fades are exact,
    // stateless and frame-rate independent.
    internal class Choreo
    {
        public const float CAM_D = 3f;      // camera distance
        public const int KINDS = 10;
        const float TRANS = 4.5f;           // seconds of every cross-fade
        public const float BAR = 1.5f;      // drum-beat period

        // Weighted kind distribution, ~50/50 front/back over the population,
        // gold is the most common so the coin reads as the default.
        static readonly float[] KWEIGHT = {0.12f, 0.08f, 0.10f, 0.11f, 0.10f, 0.09f, 0.11f, 0.10f, 0.10f, 0.09f};
        static readonly float[] KSIZE = {0.85f, 1.05f, 0.70f, 0.70f, 0.60f, 0.75f, 0.65f, 0.90f, 0.95f, 0.85f};
        public float[] Palette(double t)
        {
            int s; float l, blend;
            Timeline(t, out s, out l, out blend);
            var cs = new[]
            {
                new[] {1.0f, 0.12f, 0.05f, 1.0f, 0.75f, 0.25f, 0.035f, 0.004f, 0.008f},
                new[] {1.0f, 0.70f, 0.20f, 1.0f, 0.30f, 0.40f, 0.020f, 0.004f, 0.020f},
                new[] {1.0f, 0.35f, 0.08f, 0.15f, 0.75f, 0.55f, 0.025f, 0.006f, 0.012f}
            };
            // The palette blends toward the next scene's set with the same blend as the scene
            // fade, so colours and poses change in step.
            var a = cs[s]; var c = cs[(s + 1) % 3];
            var o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = a[i] + (c[i] - a[i]) * blend;
            return o;
        }

        public float KindSize(int k) { return KSIZE[k]; }

        const int DRAGONS = 4;               // dragons in scene 1

        public float Aspect;                 // set by the app before Evaluate
        readonly float dens;                 // density scale from the settings
        readonly float sceneLen;             // seconds per scene

        static Curve lanternShape;           // lantern silhouette for the quilt loop
        const float CYC = 19f;               // quilt cycle, seconds

        Pose[] a = new Pose[0], b = new Pose[0];     // ping-pong scene buffers
        public int[] Kind = new int[0];              // per-instance, grows at the tail

        public Choreo(float aspect, Settings st) { Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildCurves(); }

        static void BuildCurves()
        {
            if (lanternShape != null) return;
            // right half of the lantern outline, top to bottom; mirrored for the left
            float[] half = {0.16f, 0.92f, 0.16f, 0.82f, 0.45f, 0.7f, 0.62f, 0.4f, 0.66f, 0f, 0.62f, -0.4f, 0.45f, -0.7f, 0.16f, -0.82f, 0.16f, -0.92f, 0.04f, -0.92f, 0.08f, -1.02f};
            var pts = new List<float>();
            pts.AddRange(half);
            for (int i = half.Length / 2 - 1; i >= 0; i--)
            {
                pts.Add(-half[2 * i]);
                pts.Add(half[2 * i + 1]);
            }
            lanternShape = new Curve(pts.ToArray(), 0.95f, 0.02f);
        }

        // ---- scene timeline ---------------------------------------------
        // Each scene lasts sceneLen seconds and fades into the next over its
        // last TRANS seconds; the quilt wraps back to the lanes.
        public void Timeline(double t, out int scene, out float local, out float blend)
        {   // three scenes, one fade per slot
            double slot = t / sceneLen;
            // Example: sceneLen 30, t 95 gives slot 3.17, scene 0, local 5; the fade runs over
            // local 25.5 to 30 with blend rising smoothly from 0 to 1.
            scene = (int)Math.Floor(slot) % 3;
            local = (float)(t - Math.Floor(slot) * sceneLen);
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }

        static bool Facing(int k) { return k == (int)Sub.Vane; }
        static bool FrontOn(int k) { return k == (int)Sub.Frond || k == (int)Sub.Bdr || k == (int)Sub.Star || k == (int)Sub.Knot || k == (int)Sub.Seal; }

        // ---- helpers ----------------------------------------------------
        static float Hash(int i, int salt)
        {
            // A cheap deterministic hash in [0, 1): the same i and salt always give the same
            // value, so per-instance randomness is stable across frames.
            double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3 - 2 * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Unlike %, the result is always in [0, m) for positive m, even for negative x.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        // ---- pool management --------------------------------------------
        static int PickKind(float h)
        {
            // Cumulative walk over KWEIGHT; if the weights sum below 1, a high h falls through to
            // the last kind.
            float c = 0;
            for (int i = 0; i < KINDS; i++)
            {
                c += KWEIGHT[i];
                if (h < c) return i;
            }
            return KINDS - 1;
        }

        void Ensure(int n)
        {
            if (a.Length >= n) return;
            // Capacity at least doubles, so repeated growth costs amortised constant time.
            int m = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, m);
            Array.Resize(ref b, m);
            int old = Kind.Length;
            Array.Resize(ref Kind, m);
            // Kinds depend only on the index hash, so a slot keeps its kind as the pool grows and
            // every scene sees the same kind per instance.
            for (int i = old; i < m; i++) Kind[i] = PickKind(Hash(i, 1));
            // first few slots alternate coin and vane
            for (int i = 0; i < Math.Min(m, 4); i++) Kind[i] = i % 2 != 0 ? (int)Sub.Vane : (int)Sub.Coin;
        }

        // ---- drum beat --------------------------------------------------
        // Envelope peaks at each beat: quick swell, exponential tail
        static float Env(float x) { return x < 0 ? 0f : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.2f); }
        public static float Beat(float t)
        {
            float u = Mod(t, BAR);
            // Three hits per bar: at 0, 0.25 and 0.75 seconds, with weights 1, 0.75 and 0.5.
            return Env(u) + 0.75f * Env(u - 0.25f) + 0.5f * Env(u - 0.75f);
        }

        // ---- scene 0: counter-running coin lanes ------------------------
        int SceneLanes(bool toB, float t)
        {
            float hw = Aspect, step = 0.26f * dens, sp = 0.33f * dens;
            // The row count covers the screen height of about 2.3 plus one row of spare, so lanes
            // never leave a visible gap.
            int rows = (int)Math.Ceiling(2.3f / step) + 1;
            // Lanes wrap over the screen width plus 0.9 so that coins leave and re-enter
            // off-screen.
            float WID = 2f * hw + 0.9f;
            int cols = (int)Math.Ceiling(WID / sp), n = rows * cols;
            Ensure(n);
            var p = toB ? b : a;

            // beat focus point drifting over the screen
            var tgt = new V3(0.65f * hw * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
            float w16 = 2 * (float)Math.PI / 16.0f;
            // lane speed swells and eases on a 16s cycle
            float nt = t + 0.7f * (t - Sin(w16 * t) / w16);
            float rad = 0.5f - 0.5f * Cos(w16 * t);

            for (int r = 0; r < rows; r++)
            {
                float y0 = -1.15f + r * step;
                float sd = r % 2 == 0 ? 1f : -1f;
                float speed = (0.09f + 0.04f * Hash(r, 3)) * sd;
                float bph = 0.12f * Sin(r * 2.1) - 0.04f;
                float cs = WID / cols;
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    int kind = Kind[i];
                    float x = Mod(c * cs + nt * speed + Hash(r, 5) * WID, WID) - WID / 2;
                    // curving, breathing lane
                    float ph = x * 1.7f + r * 1.3f + t * 0.1f;
                    float y = y0 + 0.06f * Sin(ph) + 0.02f * Sin(x * 3.7 - r);
                    float z = 0.1f * Cos(ph);
                    V3 pos = new V3(x, y + 0.015f * Sin(t * 1.1 + i * 0.9), bph);
                    // The beat arrives later with distance from the focus point, giving a ripple
                    // out from it.
                    float bt = Beat(t - ((pos - tgt) * 0.5f).Len);
                    pos += new V3(0, 0.015f * bt, 0.06f * bt + 0.03f * Sin(t * 0.4 + i) + 0.05f * rad);
                    // orient along the lane's slope
                    Q R;
                    if (Facing(kind))                // everything with a face sails sideways
                    {
                        R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * 0.6f) * (sd < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id)
                          * Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 0.21 + i) * sd);
                    }
                    else if (FrontOn(kind))          // mostly faces us, just tilts
                        R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * 0.6f + 0.1f * Sin(t * 0.7 + i)) * Q.Axis(new V3(0, 1, 0), 0.18f * Sin(t * 0.3 + i));
                    else
                        R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(z) * 0.5f) * Q.Axis(new V3(0, 1, 0), sd * 0.3f + 0.15f * Sin(t * 0.3 + i * 0.7))
                                               * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(ph) - 0.08f * bt);
                    p[i].P = pos; p[i].R = R;
                    p[i].S = 0.105f / dens * (1 + 0.06f * bt) * (0.92f + 0.16f * Hash(i, 9));
                    p[i].Glow = 0.9f * bt + 0.4f * rad;
                    p[i].Calm = Facing(kind) || FrontOn(kind) ? 0.8f : 0.4f;
                }
            }
            return n;
        }

        // ---- scene 1: four dragons, each leading a trail of lit coins ---
        static V3 DragonPath(int d, float t, float W)
        {
            // slow Lissajous per dragon, kept inside the screen
            float fx = 0.21f + 0.04f * d, fy = 0.33f + 0.05f * d, fz = 0.17f + 0.03f * d;
            float ph = d * 1.9f;
            return new V3((W - 0.15f) * Sin(fx * t + ph) * (0.85f + 0.15f * Sin(0.07 * t + d)),
                          0.78f * Sin(fy * t + ph * 1.7f) + 0.1f * Sin(0.9 * t + d),
                          0.55f * Sin(fz * t + ph * 0.6f) - 0.15f);
        }

        int SceneDragons(bool toB, float t)
        {
            // trail length shrinks with density
            int trail = Math.Max(16, (int)Math.Round(30f / dens));
            int n = DRAGONS + DRAGONS * trail;
            Ensure(n);
            var p = toB ? b : a;

            for (int d = 0; d < DRAGONS; d++)
            {
                float bt = Beat(t - 0.1f * d);   // each dragon a little behind the previous on the beat
                for (int k = -1; k < trail; k++)      // k=-1 is the dragon itself
                {
                    // Dragons take slots 0..3, and their trails follow in blocks of trail slots.
                    int i = k < 0 ? d : DRAGONS + d * trail + k;
                    int kind = Kind[i];
                    float lt = t - (k + 1) * 0.16f;   // trail lags by time along the path
                    V3 pos = DragonPath(d, lt, Aspect);
                    V3 nx = (DragonPath(d, lt + 0.05f, Aspect) - pos).Norm;
                    float sway = Sin((k + 1) * 0.55 - t * 3);
                    // trail snakes side to side
                    V3 left = V3.Cross(nx, new V3(0, 0, 1)).Norm;
                    pos = pos + left * (0.035f * sway) + new V3(0, 0.05f * bt * (float)Math.Exp(-(k + 1) * 0.15), 0);
                    // bigger = more prominent: the dragon leads bold, the trail
                    // tapers so its shape is readable without clutter
                    float dSize = k < 0 ? 1.9f : 1.25f - 0.55f * k / trail;
                    p[i].P = pos;
                    if (Facing(kind))            // facing kinds keep their head up
                    {
                        // Yaw is clamped to ±0.6 rad and the model is flipped by π when heading
                        // left, so it never turns upside down.
                        float yaw = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(nx.Y, Math.Abs(nx.X))));
                        p[i].R = Q.Axis(new V3(0, 0, 1), nx.X < 0 ? -yaw : yaw) * Q.Axis(new V3(0, 1, 0), nx.X < 0 ? (float)Math.PI : 0f);
                    }
                    else p[i].R = Q.Axis(new V3(0, 0, 1), 0.3f * sway) * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(t * 0.6 + i));
                    p[i].S = 0.1f / dens * dSize * (1f + 0.06f * bt);
                    p[i].Glow = 0.30f + bt * (k < 0 ? BAR : (float)Math.Exp(-(k + 1) * 0.08f));
                    p[i].Calm = Facing(kind) || FrontOn(kind) ? 0.8f : 0.5f;
                }
            }
            return n;
        }

        // ---- scene 2: the lantern quilt ---------------------------------

        // Quilt colour stencil: classifies a grid cell against a coin with a
        // square hole in the middle of the screen.
        static int CoinCell(V3 g)
        {
            // 0 field, 1 coin face, 2 rim and the edge round the square hole
            float rn = (float)Math.Sqrt(g.X * g.X + g.Y * g.Y);
            // The hole is tested first, so its cells read as field even though they lie inside the
            // disc.
            if (Math.Abs(g.X) < 0.32f && Math.Abs(g.Y) < 0.32f) return 0;      // the square hole
            if (rn < 0.98f)                                                  // coin disc
            {
                if (rn > 0.78f || (Math.Abs(g.X) < 0.46f && Math.Abs(g.Y) < 0.46f))
                    return 2;                                                // rim, edge round the hole
                return 1;                                                    // coin face
            }
            return 0;                                                        // field outside the coin
        }

        // How far the camera has swung away over the quilt cycle:
        // rest, ease out, hold, ease back.
        public float SwoopAmount(float lt)
        {
            float u = Mod(lt, CYC);
            if (u < 2.5f) return 0f;
            if (u < 5.5f) return Smooth((u - 2.5f) / 3f);
            if (u < 13.5f) return 1f;
            if (u < 16.5f) return 1f - Smooth((u - 13.5f) / 3f);
            return 0f;
        }

        int SceneQuilt(bool toB, float t, float lt)
        {
            float tw = Aspect, hh = 1f;     // canvas half-extent
            float step = 0.235f * dens;
            int cols = (int)Math.Ceiling(2f * tw / step);
            int rows = (int)Math.Ceiling(2f * hh / step);
            int n = cols * rows;            // one instance per cell
            Ensure(n);
            var p = toB ? b : a;
            // instances are grouped in threes along the loop
            int loops = (n + 3 - 1) / 3;

            float u = Mod(lt, CYC);
            float m = Morph(u);
            float diag = (float)Math.Sqrt(tw * tw + hh * hh);
            for (int i = 0; i < n; i++)
            {
                int ix = i % cols, iy = i / cols;
                V3 g = new V3((ix - (cols - 1) * 0.5f) * step, (iy - (rows - 1) * 0.5f) * step, 0f);
                float r = g.Len / diag, v = CoinCell(g);
                bool on = v > 0, accent = v == 0 && Hash(i, 61) > 0.86f;
                float bt = Beat(t - g.Len * 0.6f);
                float sx = (g.X + tw) / (2 * tw), s2 = Sin(sx * 6 - t + g.Y * 1.7), lr = Cos(sx * 6 - t + g.Y * 1.7);
                float fl = accent ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0f;
                int kind = Kind[i];

                // --- grid instance: a cell of the quilt ---
                var P0 = new Pose();
                P0.P = g + new V3(0, 0.02f * s2, (on ? 0.12f : 0) + 0.08f * s2 + 0.05f * bt);
                P0.R = Q.Axis(new V3(0, 1, 0), -0.3f * lr + (Facing(kind) ? 0.35f : 0)) * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5 + i));
                P0.S = 0.105f / dens * (on ? 1.04f + 0.08f * bt : 0.92f + 0.12f * fl);
                P0.Glow = on ? 0.45f + 0.5f * bt : 0.15f + 0.9f * fl;
                P0.A = 0;
                // Tint encodes slot*2 + fraction: for example rim gives 2*2 + 0.85 = 4.85, which
                // TintScale reads as slot 2 with fraction 0.85.
                P0.Tint = 2 * (v == 2 ? 2 : v == 1 ? 1 : accent ? 4 : 3) + 0.85f;   // palette slot by cell type
                // --- landmark instance riding the loop ---
                int k = i % 3;                               // two spiral round the loop, one rides it
                int loop = i / 3;
                float th = loop / (float)loops * 2 * (float)Math.PI + t * 0.16f;
                V3 c = Loop(th, m, t);
                V3 nx = (Loop(th + 0.01f, m, t) - c).Norm;
                V3 fa = V3.Cross(nx, new V3(0, 0, 1)).Norm, fb = V3.Cross(nx, fa);
                if (k < 2)
                {
                    float rp = th * 6 + t * 0.8f + k * (float)Math.PI;
                    c += (fa * Cos(rp) + fb * Sin(rp)) * (0.18f - 0.15f * m);
                }
                var P1 = new Pose();
                P1.P = new V3(c.X * 1.05f, c.Y, c.Z - 0.15f);                 // sit just in front of the loop
                if (Facing(kind))
                {
                    float yaw = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(nx.Y, Math.Abs(nx.X))));
                    P1.R = Q.Axis(new V3(0, 0, 1), nx.X < 0 ? -yaw : yaw) * Q.Axis(new V3(0, 1, 0), nx.X < 0 ? (float)Math.PI : 0f);
                }
                else
                {
                    P1.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(nx.Y, nx.X) * (1f - m)) * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i));
                }
                // landmarks shrink as the loop lays flat
                P1.S = (k < 2 ? 0.12f : 0.105f) * (1 - 0.28f * m) / dens;
                P1.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.6 + k), 4);
                P1.A = 0; P1.Tint = 0;

                // blend from the grid cell onto the loop and back over the cycle,
                // leaving from the centre outward and returning in random order
                float k01;
                if (u < 2.5f) k01 = 0f;
                else if (u < 13.5f) k01 = Smooth((u - 2.5f - 1.4f * r) / 1.6f);
                else k01 = 1f - Smooth((u - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // The sine bulge is zero at both ends of the blend, so rest poses are untouched.
                p[i].P = V3.Lerp(P0.P, P1.P, k01) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * k01));  // bulge toward the camera mid-way
                p[i].R = Q.Slerp(P0.R, P1.R, k01);
                p[i].S = P0.S + (P1.S - P0.S) * k01;
                p[i].Glow = P0.Glow + (P1.Glow - P0.Glow) * k01;
                p[i].Calm = 0.5f;
                p[i].Tint = TintScale(P0.Tint, 1f - k01);
            }
            return n;
        }

        // keeps a tint's palette slot (floor(w/2)) and scales its fraction by k;
        // slot 0 stays untinted
        public static float TintScale(float w, float k)
        {
            float slot = (float)Math.Floor(w / 2f);
            // Example: w 4.85 and k 0.5 gives 4.425, which stays in slot 2.
            return slot <= 0f ? 0f : slot * 2 + (w - slot * 2) * Math.Max(0f, Math.Min(1f, k));
        }

        static Q Spin(int i, float t)     // distinct wobbles, continuous per instance
        {
            var s = Q.Axis(new V3(0, 1, 0), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                  * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                  * Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // periodic beats: each instance sometimes completes one sudden whole
            // turn, then rests until its next beat (ease-in-out ramp).
            float period = 9 + 8 * Hash(i, 26);
            // The hash offset staggers the cycles so instances don't turn together.
            float cyc = t / period + Hash(i, 27) * 7;
            int ci = (int)Math.Floor(cyc);
            float et = cyc - ci;
            // hi mixes cycle and instance, so each cycle decides afresh whether and which way to
            // turn, about 30% of the time.
            int hi = ci * 7919 + i * 31;
            float dur = (3 + BAR * Hash(hi, 28)) / period;
            if (Hash(hi, 29) < 0.3f && et < dur)
            {
                // The ramp goes from 0 to 1 with zero speed at both ends, so the full turn joins
                // the wobble without a jolt.
                float prog = 0.5f - 0.5f * Cos(Math.PI * et / dur);
                s = s * Q.Axis(new V3(0, 1, 0), prog * (float)(2 * Math.PI) * (Hash(hi, 34) < 0.5f ? -1 : 1));
            }
            return s;
        }

        // Rotates v by the unit quaternion q.
        public static V3 Rot(Q q, V3 v)
        {
            var u = new V3(q.X, q.Y, q.Z);
            var t = V3.Cross(u, v) * 2f;
            // Standard two-cross-product form, which equals q v q* for a unit q.
            return v + t * q.W + V3.Cross(u, t);
        }

        static V3 Loop(float th, float morph, float t)
        {
            float sth = Sin(th), cth = Cos(th);
            // a wobbling oval loop
            var pa = new V3(1.55f * cth,
                            0.62f * sth * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                            0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            // morphs into the lantern silhouette
            V3 ls = lanternShape.At(th / (2 * (float)Math.PI));
            var pb = new V3(ls.X, ls.Y, 0.12f * Sin(3 * th));
            var pl = V3.Lerp(pa, pb, morph);
            return Rot(Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                     * Q.Axis(new V3(0, 0, 1), 0.08f * Sin(t * 0.6) * morph), pl);
        }

        static float Morph(float c)       // c = time in cycle, seconds
        {
            // oval until 8s, eases into the lantern by 10.5s, then holds
            return c < 8f ? 0f : (c < 10.5f ? Smooth((c - 8f) / 2.5f) : 1f);
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            var p = toB ? b : a;
            // Tint is cleared over the whole buffer because only the quilt writes it; otherwise
            // lanes and dragons would inherit stale quilt tints.
            for (int i = 0; i < p.Length; i++) p[i].Tint = 0f;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneDragons(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // Render the current scene and, during a fade, the next one, blended
        // into the outgoing buffer.
        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int s; float l, blend; Timeline(time, out s, out l, out blend);
            float t = (float)time;
            int sB = (s + 1) % 3;
            // The quilt clock continues from the previous slot's fade: while scene 2 is outgoing
            // its local time is l + TRANS, because it began TRANS seconds before its slot, when lB
            // started it at zero. Resetting either side would make the quilt cycle jump at the
            // slot boundary.
            float lA = s == 2 ? l + TRANS : 0f;     // quilt keeps its clock across the fade
            // The incoming quilt starts its clock at zero when the fade begins, i.e. at local =
            // sceneLen - TRANS; before that the clamp holds it at 0.
            float lB = sB == 2 ? Math.Max(0f, l - (sceneLen - TRANS)) : 0f;
            int nA = Scene(s, false, t, lA);        // outgoing, master order
            // the incoming quilt eases its swoop in, so the camera doesn't jump at the slot boundary
            swoop = s == 2 ? SwoopAmount(lA) * (1f - blend) : sB == 2 ? SwoopAmount(lB) * blend : 0f;
            // Without a fade only buffer a is filled; b keeps whatever the previous fade left.
            if (blend <= 0f) { Finish(nA, t); outp = a; return nA; }
            int nB = Scene(sB, true, t, lB);        // incoming, in its own scene order
            int n = Math.Max(nA, nB);
            // Growing here also resizes a and b, so Scene must be called again after this point to
            // refill them.
            Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // Past one scene's count the other buffer's pose stands in, while the size for
                // that side is forced to 0, so extra instances grow from or shrink to nothing
                // instead of popping.
                var oa = i < nA ? a[i] : b[i];
                var ob = i < nB ? b[i] : a[i];
                // Each instance starts its fade up to 0.35 later than the blend, so e reaches
                // 1 only as the blend does; q peaks at e = 0.5 and adds the mid-flight lift and glow.
                float sa = i < nA ? oa.S : 0f, sb = i < nB ? ob.S : 0f, e = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f), q = (float)Math.Sin(Math.PI * e);
                a[i].P = V3.Lerp(oa.P, ob.P, e) + new V3(0f, 0.16f * q * q, 0.5f * q);
                a[i].R = Q.Slerp(oa.R, ob.R, e);
                a[i].S = sa + (sb - sa) * e;
                a[i].Glow = oa.Glow + (ob.Glow - oa.Glow) * e + 0.6f * q * q;
                a[i].Calm = oa.Calm + (ob.Calm - oa.Calm) * e;
                float tA = i < nA ? oa.Tint : 0f, tB = i < nB ? ob.Tint : 0f;
                // The tint crosses over at e = 0.5: the outgoing fraction fades to zero first,
                // then the incoming one fades in, so two palette slots are never mixed.
                a[i].Tint = e < 0.5f ? TintScale(tA, 1f - 2f * e) : TintScale(tB, 2 * e - 1f);
            }
            Finish(n, t);
            outp = a;
            return n;
        }

        // Per-instance spin and sway applied to the finished poses; calm
        // instances spin less.
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int kind = Kind[i];
                // Calm is floored at 0.3, and facing, front-on and coin kinds at 0.75, so they
                // keep at most a quarter of the spin.
                float face = Math.Max(a[i].Calm, 0.3f);   // facing kinds and coins spin least
                if (FrontOn(kind) || Facing(kind) || kind == (int)Sub.Coin) face = Math.Max(face, 0.75f);
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, face);
                if (kind == (int)Sub.Coin) a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.1f * Sin(t * 1.1 + Hash(i, 55) * 2 * Math.PI));
                else if (kind == (int)Sub.Bdr) a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), 0.6f * Sin(t * 0.8 + Hash(i, 56) * 2 * Math.PI));
                a[i].A = kind == (int)Sub.Coin || kind == (int)Sub.Seal ? Sin(t * 1.4 + Hash(i, 61) * 2 * Math.PI) : 0f;
            }
        }
    }
}
