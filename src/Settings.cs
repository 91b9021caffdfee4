namespace LunarSaver
{
    // The saver's settings: instance density scale and seconds per scene.
    internal class Settings { public float DensityScale = 1f; public float SceneSeconds = 30f; }
}
