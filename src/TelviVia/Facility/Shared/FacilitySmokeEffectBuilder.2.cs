/*
 * Creates looping smoke particle systems and transparent particle materials at runtime, with no
 * asset files. BuildSmoke sets up a ParticleSystem under a parent, scaled by a clamped factor, and
 * gives it one smoke material that all such effects share. That material, and any other made by
 * CreateParticleMaterial, uses a generated 32×32 soft circle texture, which is also built once and
 * kept in a static field. Material settings are applied by property name only where the chosen
 * shader has them, so the same code serves HDRP and built-in shaders.
 */
namespace TelviVia.Facility.Shared
{
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds smoke particle effects and their soft particle materials.
/// </summary>
internal static class FacilitySmokeEffectBuilder
{
    /// <summary>
    /// Both are built lazily and shared across calls. Unity's null check on a destroyed object
    /// makes the getters rebuild them.
    /// </summary>
    private static Material _smokeMaterial;
    private static Texture2D _softCircleTexture;

    internal static ParticleSystem BuildSmoke(Transform parent, string objectName, float scale = 1f)
    {
        // Scale is clamped to 0.1–2. A scale of 3 acts as 2 (18 particles per second, up to 180),
        // while 0.5 gives 4.5 per second and up to 45.
        float amount = Mathf.Clamp(scale, 0.1f, 2f);
        GameObject effectObject = new GameObject(string.IsNullOrWhiteSpace(objectName) ? "Smoke" : objectName);
        effectObject.transform.SetParent(parent, false);
        ParticleSystem effect = effectObject.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule main = effect.main;
        // The effect does not start on its own; the caller must Play it.
        main.playOnAwake = false;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.22f, 0.48f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.18f * amount, 0.4f * amount);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.2f, 0.2f, 0.22f, 0.35f), new Color(0.32f, 0.32f, 0.34f, 0.28f));
        // A small negative gravity makes the particles drift slowly upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.015f);
        main.maxParticles = Mathf.CeilToInt(90f * amount);
        // World space leaves emitted puffs in place when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        ParticleSystem.EmissionModule emission = effect.emission;
        emission.rateOverTime = 9f * amount;

        ParticleSystem.ShapeModule shape = effect.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 16f;
        shape.radius = 0.06f * amount;
        // The cone emits along local +Z, and turning it -90° about X points it up along +Y.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = effect.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        // The alpha keys fade each puff in to 0.42 by 15% of its life, down to 0.26 at 60%, and
        // out to 0 at the end. They multiply the start colour's alpha.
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

        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = effect.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Puffs grow from 0.6 to 1.8 times their start size, easing in and out.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
            1f,
            AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.8f));

        ParticleSystemRenderer renderer = effectObject.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.alignment = ParticleSystemRenderSpace.View;
        renderer.minParticleSize = 0.004f;
        // The size limits are fractions of the viewport, which caps how large a puff can look up
        // close.
        renderer.maxParticleSize = 0.28f * amount;
        // sharedMaterial assigns the single cached material, so any change to it affects every
        // smoke effect.
        renderer.sharedMaterial = GetOrCreateSmokeMaterial();
        return effect;
    }

    internal static Material CreateParticleMaterial(string name, Color color, bool additive)
    {
        // Shader.Find returns null for a missing shader, so the chain takes the first one
        // available, starting with HDRP's unlit shader.
        Shader shader = Shader.Find("HDRP/Unlit")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Unlit/Transparent")
            ?? Shader.Find("Unlit/Color")
            ?? Shader.Find("Standard");

        // HideAndDontSave keeps the material out of the hierarchy and scene saves, and stops it
        // being unloaded as unused. Queue 3100 draws after the default transparent queue of 3000.
        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3100
        };

        // Texture and colour are written under every name the shaders in the chain might use, and
        // names the shader lacks are skipped.
        Texture2D texture = GetOrCreateSoftCircleTexture();
        SetTextureIfPresent(material, "_BaseColorMap", texture);
        SetTextureIfPresent(material, "_MainTex", texture);
        SetTextureIfPresent(material, "_UnlitColorMap", texture);
        material.color = color;
        SetColorIfPresent(material, "_Color", color);
        SetColorIfPresent(material, "_BaseColor", color);
        SetColorIfPresent(material, "_UnlitColor", color);
        SetColorIfPresent(material, "_TintColor", color);

        if (additive)
        {
            // Additive materials also get an HDR emission six times the colour; for example, a 0.5
            // grey becomes 3.
            SetColorIfPresent(material, "_EmissionColor", color * 6f);
            SetColorIfPresent(material, "_EmissiveColor", color * 6f);
        }

        BlendMode dstBlend = additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha;
        // These floats follow HDRP's conventions: surface type 1 is transparent, and blend mode 1
        // is additive while 0 is alpha. The source factor is SrcAlpha, and the destination is One
        // for additive or OneMinusSrcAlpha for alpha. Depth writes and culling are off, so both
        // faces render and puffs do not hide each other.
        SetFloatIfPresent(material, "_SurfaceType", 1f);
        SetFloatIfPresent(material, "_BlendMode", additive ? 1f : 0f);
        SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
        SetFloatIfPresent(material, "_ZWrite", 0f);
        SetFloatIfPresent(material, "_SrcBlend", (float)BlendMode.SrcAlpha);
        SetFloatIfPresent(material, "_DstBlend", (float)dstBlend);
        SetFloatIfPresent(material, "_AlphaSrcBlend", (float)BlendMode.SrcAlpha);
        SetFloatIfPresent(material, "_AlphaDstBlend", (float)dstBlend);
        SetFloatIfPresent(material, "_CullMode", (float)CullMode.Off);
        SetFloatIfPresent(material, "_TransparentCullMode", (float)CullMode.Off);

        // The tag and keywords repeat the same choice for shaders that read keywords rather than
        // floats, and only one of the two blend keywords stays on.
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
            _smokeMaterial = CreateParticleMaterial("ZENRIRIX_BlackoutBreakerSmoke", new Color(0.5f, 0.5f, 0.52f, 1f), false);
        }

        return _smokeMaterial;
    }

    private static Texture2D GetOrCreateSoftCircleTexture()
    {
        if (_softCircleTexture != null)
        {
            return _softCircleTexture;
        }

        // Draws a white disc whose alpha falls as (1 − r)² from the centre. With the centre at
        // 15.5, pixel (15,15) has r ≈ 0.046 and alpha ≈ 0.91, while a corner has r ≈ 1.41 and is
        // clamped to 0.
        const int size = 32;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "ZENRIRIX_BlackoutDistressTexture",
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp
        };

        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float radial = Mathf.Sqrt(dx * dx + dy * dy) / center;
                float alpha = Mathf.Clamp01(1f - radial);
                alpha *= alpha;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // No mipmaps are built, and the CPU copy is released, so the texture can no longer be read
        // or edited after this.
        texture.Apply(false, true);
        _softCircleTexture = texture;
        return texture;
    }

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
