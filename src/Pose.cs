namespace LunarSaver
{
    // One instance's pose for a frame: position, rotation, size, glow, calm (how little it spins),
    // animation value and tint (palette slot * 2 + fraction).
    internal struct Pose { public V3 P; public Q R; public float S, Glow, Calm, A, Tint; }
}
