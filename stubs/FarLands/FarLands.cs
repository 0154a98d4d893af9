// Stand-in for the FarLands plugin: it lets the player see farther by thinning the scene's fog
// each frame through Visibility.Of (the method NaturalForces patches).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMods.Shared
{
    public static class Visibility
    {
        // How far one sees through a fog density (the 2 % contrast distance), stretched by scale.
        public static float Of(float fog, float scale, string source) => fog > 1e-5f ? 3.912f / fog * scale : 40000f;
    }
}

namespace FarLands
{
    [BepInPlugin("ru.ivest.farlands", "FarLands", "1.0.0")]
    public class FarLands : BaseUnityPlugin
    {
        private ConfigEntry<float> m_viewScale;

        private void Awake() => m_viewScale = Config.Bind("Visibility", "ViewScale", 4f, "How many times farther one sees through fog.");

        // After the game has set this frame's fog.
        private void LateUpdate()
        {
            if (RenderSettings.fogDensity > 0f)
                RenderSettings.fogDensity = 3.912f / ValheimMods.Shared.Visibility.Of(RenderSettings.fogDensity, m_viewScale.Value, "fog");
        }
    }
}
