using System;
using Xunit;

namespace LunarSaver.Tests
{
    public class ChoreoTests
    {
        static Choreo Make(float density)
        {
            return new Choreo(1920f / 1080f, new Settings { DensityScale = density });
        }

        static int Count(Choreo c, double t)
        {
            Pose[] p; float swoop;
            return c.Evaluate(t, out p, out swoop);
        }

        [Fact]
        public void TimelineFollowsItsExampleAndFadesOverTheLastSeconds()
        {
            var c = Make(1f);
            int s; float l, b;
            c.Timeline(95, out s, out l, out b);
            Assert.Equal(0, s);
            Assert.Equal(5f, l, 3);
            Assert.Equal(0f, b);
            c.Timeline(25.4, out s, out l, out b);
            Assert.Equal(0f, b);
            c.Timeline(27.75, out s, out l, out b);   // half-way through the fade
            Assert.Equal(0.5f, b, 3);
            c.Timeline(89.99, out s, out l, out b);   // the quilt fades back to the lanes
            Assert.Equal(2, s);
            Assert.True(b > 0.99f);
        }

        [Fact]
        public void EvaluateCountsEachSceneAndGrowsNewInstancesFromNothing()
        {
            var c = Make(1f);
            Assert.Equal(10 * 14, Count(c, 5));       // lanes: rows * cols
            Assert.Equal(4 + 4 * 30, Count(c, 35));   // dragons: 4 + 4 * trail
            Assert.Equal(16 * 9, Count(c, 65));       // quilt: cols * rows

            // dragons fading into the quilt: the larger count, the extra instances start at size 0
            Pose[] p; float swoop;
            Assert.Equal(144, c.Evaluate(55.51, out p, out swoop));
            for (int i = 124; i < 144; i++) Assert.True(p[i].S < 1e-3f);
            Assert.True(p[0].S > 0.05f);

            Assert.True(Count(Make(2f), 5) < 140);    // denser settings value, fewer instances
        }

        [Fact]
        public void SwoopRestsHoldsAndEasesInWithTheQuilt()
        {
            var c = Make(1f);
            Assert.Equal(0f, c.SwoopAmount(1f));
            Assert.Equal(1f, c.SwoopAmount(9f));
            Assert.Equal(0f, c.SwoopAmount(18f));
            Assert.Equal(1f, c.SwoopAmount(19f + 9f));

            // no camera jump where the incoming quilt takes over at 60 s
            Pose[] p; float before, after;
            c.Evaluate(59.999, out p, out before);
            c.Evaluate(60.0, out p, out after);
            Assert.True(before > 0.5f);
            Assert.Equal(before, after, 2);
        }

        [Fact]
        public void CurveWrapsAndSpreadsPointsEvenlyByLength()
        {
            // points unevenly spaced round a circle, so spacing by spline parameter would show
            var curve = new Curve(new[] {1f, 0f, 0.92f, 0.39f, 0.7f, 0.72f, -0.86f, 0.52f, -0.31f, -0.95f}, 1f, 0.01f);
            V3 a = curve.At(0.3f), b = curve.At(1.3f);
            Assert.True((a - b).Len < 1e-4f);
            const int N = 40;
            float min = float.MaxValue, max = 0f;
            for (int i = 0; i < N; i++)
            {
                float d = (curve.At((i + 1) / (float)N) - curve.At(i / (float)N)).Len;
                min = Math.Min(min, d); max = Math.Max(max, d);
            }
            Assert.True(max < min * 1.1f);
        }

        [Fact]
        public void PaletteMovesTowardTheNextSceneInTheFade()
        {
            var c = Make(1f);
            Assert.Equal(0.12f, c.Palette(5)[1], 3);
            Assert.Equal(0.41f, c.Palette(27.75)[1], 3);    // half-way to the dragons' 0.70
            Assert.Equal(0.70f, c.Palette(35)[1], 3);
        }

        [Fact]
        public void BeatHitsThreeTimesABar()
        {
            Assert.Equal(0.819f, Choreo.Beat(0.04f), 3);                  // first hit at its peak
            Assert.True(Choreo.Beat(0.29f) > Choreo.Beat(0.25f) + 0.5f);  // second, weight 0.75
            Assert.True(Choreo.Beat(0.79f) > Choreo.Beat(0.75f) + 0.3f);  // third, weight 0.5
            Assert.True(Choreo.Beat(1.4f) < 0.03f);                       // quiet before the next bar
            Assert.Equal(Choreo.Beat(0.04f), Choreo.Beat(0.04f + Choreo.BAR), 4);
        }

        [Fact]
        public void TintScaleKeepsTheSlotAndScalesTheFraction()
        {
            Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 4);
            Assert.Equal(0f, Choreo.TintScale(0.85f, 1f));               // slot 0 stays untinted
        }

        [Fact]
        public void RotationsTurnComposeAndBlend()
        {
            var z = new V3(0, 0, 1);
            var quarter = Q.Axis(z, (float)Math.PI / 2);
            V3 r = Choreo.Rot(quarter, new V3(1, 0, 0));
            Assert.True((r - new V3(0, 1, 0)).Len < 1e-5f);

            // a * b turns by b first
            var tilt = Q.Axis(new V3(0.3f, 1, 0.1f), 0.7f);
            V3 v = new V3(0.2f, -0.5f, 0.9f);
            Assert.True((Choreo.Rot(quarter * tilt, v) - Choreo.Rot(quarter, Choreo.Rot(tilt, v))).Len < 1e-5f);

            // half-way between no turn and a quarter turn is an eighth turn
            r = Choreo.Rot(Q.Slerp(Q.Id, quarter, 0.5f), new V3(1, 0, 0));
            Assert.True((r - new V3(0.7071f, 0.7071f, 0)).Len < 1e-4f);
        }
    }
}
