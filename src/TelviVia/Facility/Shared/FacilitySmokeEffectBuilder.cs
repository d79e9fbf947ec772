/*
 * Builds a looping grey smoke ParticleSystem under a given parent, and creates transparent
 * particle materials that work with several shader families. BuildSmoke configures each module and
 * gets its material from GetOrCreateSmokeMaterial, which builds it once through
 * CreateParticleMaterial. That material uses a soft round texture generated once in code. The
 * material and texture are static and shared by every smoke object, so changing them changes all
 * existing effects.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.Facility.Shared
{
    internal static class FacilitySmokeEffectBuilder
    {
        /// <summary>
        /// Both are created on first use and then reused. Their HideAndDontSave flags keep them out
        /// of the hierarchy and out of saved scenes.
        /// </summary>
        private static Material _smokeMaterial;
        private static Texture2D _softCircleTexture;

        internal static ParticleSystem BuildSmoke(Transform parent, string objectName, float scale = 1f)
        {
            // Scale is clamped to 0.1–2 and then multiplies size, radius, particle count and rate.
            // For example, scale 5 acts as 2, giving up to 180 particles at 18 per second.
            float s = Mathf.Clamp(scale, 0.1f, 2f);
            GameObject smokeObject = new GameObject(string.IsNullOrWhiteSpace(objectName) ? "Smoke" : objectName);
            // Passing false keeps the new object's zero local position, so the smoke sits at the
            // parent's origin.
            smokeObject.transform.SetParent(parent, false);

            ParticleSystem particleSystem = smokeObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particleSystem.main;
            // Because playOnAwake is off, the effect emits nothing until Play is called on the
            // returned system.
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.22f, 0.48f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * s, 0.4f * s);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.2f, 0.2f, 0.22f, 0.35f),
                new Color(0.32f, 0.32f, 0.34f, 0.28f));
            // A slight negative gravity makes the particles drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.015f);
            main.maxParticles = Mathf.CeilToInt(90f * s);
            // World simulation space leaves emitted smoke behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.rateOverTime = 9f * s;

            ParticleSystem.ShapeModule shape = particleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 16f;
            shape.radius = 0.06f * s;
            // Rotating the cone by -90 degrees on X points it along the object's up axis.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // The alpha key multiplier rises to 0.42 by 15% of a particle's life, falls to 0.26 by
            // 60%, and reaches 0 at death. It multiplies the start color's alpha.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.42f, 0.15f),
                    new GradientAlphaKey(0.26f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particleSystem.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Particles grow from 0.6 to 1.8 times their start size, easing in and out. For
            // example, a start size of 0.3 ends at 0.54.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.8f));

            ParticleSystemRenderer renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.minParticleSize = 0.004f;
            // maxParticleSize limits on-screen size as a fraction of the viewport, not world size.
            renderer.maxParticleSize = 0.28f * s;
            renderer.sharedMaterial = GetOrCreateSmokeMaterial();

            return particleSystem;
        }

        internal static Material CreateParticleMaterial(string name, Color color, bool additive)
        {
            // Shaders are tried in order and the first one found is used. The property and keyword
            // setup below covers the names used by several of these families.
            Shader shader = Shader.Find("HDRP/Unlit") ??
                            Shader.Find("Sprites/Default") ??
                            Shader.Find("Unlit/Transparent") ??
                            Shader.Find("Unlit/Color") ??
                            Shader.Find("Standard");
            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3100
            };
            Texture2D soft = GetOrCreateSoftCircleTexture();
            // Texture and color are written under each family's property name. Any name the chosen
            // shader lacks is skipped.
            SetTextureIfPresent(material, "_BaseColorMap", soft);
            SetTextureIfPresent(material, "_MainTex", soft);
            SetTextureIfPresent(material, "_UnlitColorMap", soft);
            material.color = color;
            SetColorIfPresent(material, "_Color", color);
            SetColorIfPresent(material, "_BaseColor", color);
            SetColorIfPresent(material, "_UnlitColor", color);
            SetColorIfPresent(material, "_TintColor", color);
            if (additive)
            {
                // Additive materials also get emission at six times the color.
                SetColorIfPresent(material, "_EmissionColor", color * 6f);
                SetColorIfPresent(material, "_EmissiveColor", color * 6f);
            }

            // Alpha blending uses SrcAlpha with OneMinusSrcAlpha, while additive blending keeps
            // SrcAlpha and adds onto the destination with One.
            BlendMode dst = additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha;
            SetFloatIfPresent(material, "_SurfaceType", 1f);
            SetFloatIfPresent(material, "_BlendMode", additive ? 1f : 0f);
            SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
            SetFloatIfPresent(material, "_ZWrite", 0f);
            SetFloatIfPresent(material, "_SrcBlend", (float)BlendMode.SrcAlpha);
            SetFloatIfPresent(material, "_DstBlend", (float)dst);
            SetFloatIfPresent(material, "_AlphaSrcBlend", (float)BlendMode.SrcAlpha);
            SetFloatIfPresent(material, "_AlphaDstBlend", (float)dst);
            // Culling is off, so billboards render from either side.
            SetFloatIfPresent(material, "_CullMode", (float)CullMode.Off);
            SetFloatIfPresent(material, "_TransparentCullMode", (float)CullMode.Off);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (additive)
            {
                material.EnableKeyword("_BLENDMODE_ADD");
                material.DisableKeyword("_BLENDMODE_ALPHA");
            }
            else
            {
                material.EnableKeyword("_BLENDMODE_ALPHA");
                material.DisableKeyword("_BLENDMODE_ADD");
            }
            material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            return material;
        }

        private static Material GetOrCreateSmokeMaterial()
        {
            if (_smokeMaterial == null)
            {
                _smokeMaterial = CreateParticleMaterial(
                    "ZENRIRIX_BlackoutBreakerSmoke",
                    new Color(0.5f, 0.5f, 0.52f, 1f),
                    false);
            }

            return _smokeMaterial;
        }

        private static Texture2D GetOrCreateSoftCircleTexture()
        {
            if (_softCircleTexture != null)
            {
                return _softCircleTexture;
            }

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "ZENRIRIX_BlackoutDistressTexture",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };
            // Distances are measured from 15.5, the centre of the 0–31 pixel grid, so they reach 1
            // at the middle of each edge. For example, pixel (15,15) gives a distance of about
            // 0.046 and an alpha of about 0.91, while edge middles and corners get alpha 0.
            float center = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float distance = Mathf.Sqrt(((x - center) * (x - center)) + ((y - center) * (y - center))) / center;
                    float alpha = Mathf.Clamp01(1f - distance);
                    // Squaring the alpha makes it fall off faster toward the rim.
                    alpha *= alpha;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // No mipmaps are built, and the texture is made unreadable, which drops its CPU copy.
            // SetPixel can no longer be used on it after this.
            texture.Apply(false, true);
            _softCircleTexture = texture;
            return texture;
        }

        /// <summary>
        /// These helpers let one material setup run on whichever shader was found, by skipping
        /// properties that shader does not declare.
        /// </summary>
        private static void SetTextureIfPresent(Material material, string property, Texture texture)
        {
            if (texture != null && material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }

        private static void SetColorIfPresent(Material material, string property, Color color)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, color);
            }
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }
    }
}
