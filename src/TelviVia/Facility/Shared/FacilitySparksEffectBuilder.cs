/*
 * Builds a one-shot, burst-only spark particle system as a child of the given transform and
 * returns it stopped, for the caller to play. BuildSparks clamps the scale once and derives from
 * it the particle count, speed, size, emitter radius and on-screen size cap. Every system built
 * here shares one additive material, created on first use and kept in a static field.
 */
using UnityEngine;

namespace TelviVia.Facility.Shared;

// Dull orange welding-arc sparks: short lived, fast, gravity-affected, and capped so
// rapid repeated repairs cannot leave a large number of particles alive at once.
internal static class FacilitySparksEffectBuilder
{
    /// <summary>
    /// Shared by every spark system built here and reused after it is first created.
    /// </summary>
    private static Material _sparksMaterial;

    internal static ParticleSystem BuildSparks(Transform parent, string objectName, float scale = 1f)
    {
        // Scale is held to 0.1..2, so the particle cap runs from 2 to 36. Scale 1 gives ceil(18) =
        // 18, and scale 0.05 is raised to 0.1, giving ceil(1.8) = 2.
        var clampedScale = Mathf.Clamp(scale, 0.1f, 2f);
        var maxParticles = Mathf.CeilToInt(18f * clampedScale);

        var sparks = new GameObject(string.IsNullOrWhiteSpace(objectName) ? "Sparks" : objectName);
        sparks.transform.SetParent(parent, false);
        sparks.transform.localPosition = Vector3.zero;

        var system = sparks.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem plays on awake by default, so stopping and clearing it here
        // leaves it idle until the caller plays it.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.3f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
        // Fast enough to read as ejection and fall under gravity, not as confetti.
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f * clampedScale, 3.6f * clampedScale);
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f * clampedScale, 0.025f * clampedScale);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.6f, 0.2f, 1f),
            new Color(1f, 0.95f, 0.8f, 1f));
        main.gravityModifier = 1.2f;
        main.maxParticles = maxParticles;
        // World simulation space leaves emitted sparks where they were born when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // With no stop action the object stays after the burst ends, so the same system can be
        // played again.
        main.stopAction = ParticleSystemStopAction.None;

        var emission = system.emission;
        emission.enabled = true;
        // Continuous emission is off, so each Play emits one burst at time zero. That burst equals
        // maxParticles, so it never exceeds the cap.
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)maxParticles) });

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.035f * clampedScale;

        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        // The start colour is multiplied by this gradient, so sparks cool from their start colour
        // to orange. Alpha stays full for the first quarter of the lifetime, then fades to zero.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.45f, 0.08f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(0f, 1f),
            });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

        // Sparks shrink to a fifth of their size over their lifetime.
        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
            1f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

        var renderer = sparks.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        // Stretched billboards lengthen with speed. maxParticleSize is a fraction of the view,
        // which caps how large nearby sparks can look.
        renderer.velocityScale = 0.04f;
        renderer.lengthScale = 2f;
        renderer.minParticleSize = 0f;
        renderer.maxParticleSize = 0.1f * clampedScale;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = GetOrCreateSparksMaterial();

        return system;
    }

    private static Material GetOrCreateSparksMaterial()
    {
        // Unity's overloaded null test also treats a destroyed material as missing, so a destroyed
        // material is built again here.
        if (_sparksMaterial == null)
        {
            // Reuses the smoke builder's particle material setup, with additive blending.
            _sparksMaterial = FacilitySmokeEffectBuilder.CreateParticleMaterial(
                "ZENRIRIX_FacilitySparks",
                new Color(1f, 0.9f, 0.65f, 1f),
                additive: true);
        }

        return _sparksMaterial;
    }
}
