using UnityEngine;

namespace Operator.Cassette
{
    // Turning the video source into a self-illuminated material, separation of the engine-dependent work.
    // Unlit draws the texture regardless of the light in the room, so the picture reads the same everywhere on board.
    internal static class ScreenMaterial
    {
        // The name every monitor instance shares.
        internal const string Name = "OperatorMonitorVideo";

        // Every name a material may use for the picture; the texture is set on each one the shader has.
        internal static readonly string[] ColorMapProperties =
        {
            "_BaseColorMap", "_BaseMap", "_UnlitColorMap", "_MainTex",
        };

        // The emission inputs, per revision of the material.
        internal static readonly string[] EmissiveMapProperties = { "_EmissiveColorMap", "_EmissionMap" };
        internal static readonly string[] EmissiveColorProperties = { "_EmissiveColor", "_EmissionColor" };
        internal static readonly string[] BaseColorProperties = { "_BaseColor", "_UnlitColor", "_Color" };

        // The material the monitor runs on, built on HDRP/Unlit, or a copy of the source material when that shader is missing.
        internal static Material CreateScreen(Material source, Texture texture)
        {
            // Shader.Find returns null when the shader is not in the build, so this path must not
            // fail.
            Shader shader = Shader.Find("HDRP/Unlit");
            if (shader == null)
            {
                Plugin.Log.LogDebug("HDRP/Unlit is missing, monitor falls back to lit screen.");
                // The copy keeps the source shader and its lighting, and the screen tone is not
                // applied to it.
                Material fallback = new Material(source) { name = Name };
                SetPicture(fallback, texture);
                return fallback;
            }
            Material screen = new Material(shader) { name = Name };
            // White base colour keeps the texture from being tinted, and black emission with no
            // emissive map keeps it from glowing.
            ApplyScreenTone(screen);
            SetPicture(screen, texture);
            return screen;
        }

        // Sets the base colour to white and clears emission, so the screen shows the texture without a tint or glow.
        private static void ApplyScreenTone(Material screen)
        {
            foreach (string property in BaseColorProperties)
            {
                if (screen.HasProperty(property)) screen.SetColor(property, Color.white);
            }
            foreach (string property in EmissiveMapProperties)
            {
                if (screen.HasProperty(property)) screen.SetTexture(property, null);
            }
            foreach (string property in EmissiveColorProperties)
            {
                if (screen.HasProperty(property)) screen.SetColor(property, Color.black);
            }
        }

        private static void SetPicture(Material material, Texture texture)
        {
            // mainTexture covers the shader's own main texture; the loop covers the other names,
            // set only where the shader has them.
            material.mainTexture = texture;
            foreach (string property in ColorMapProperties)
            {
                if (material.HasProperty(property)) material.SetTexture(property, texture);
            }
        }

        // Swapping the same material's source between the caption and the live texture.
        internal static void ApplyTexture(Material material, Texture texture) => SetPicture(material, texture);
        /// <summary>
        /// The same write as ApplyTexture; the caller passes the live texture back in.
        /// </summary>
        internal static void RestoreTexture(Material material, Texture liveTexture) => SetPicture(material, liveTexture);

        // Renderer.sharedMaterials returns a copy of the array, so swapping is a read, a write, and a reassignment.
        internal static void SetOn(Renderer renderer, int index, Material material)
        {
            Material[] materials = renderer.sharedMaterials;
            // A renderer without materials or an index out of range is left unchanged.
            if (materials == null || index < 0 || index >= materials.Length) return;
            materials[index] = material;
            // Editing the copy alone changes nothing; assigning it back applies the swap.
            renderer.sharedMaterials = materials;
        }
    }
}
