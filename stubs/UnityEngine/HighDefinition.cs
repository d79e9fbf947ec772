// Stand-in for Unity's High Definition Render Pipeline camera data: per-camera frame settings and
// their override mask, held as bits. Nothing is rendered.
namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public partial struct BitArray128
    {
        private ulong _low;
        private ulong _high;

        public bool this[uint index]
        {
            get => index < 64 ? (_low & (1UL << (int)index)) != 0 : (_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64)
                {
                    _low = value ? _low | (1UL << (int)index) : _low & ~(1UL << (int)index);
                }
                else
                {
                    _high = value ? _high | (1UL << (int)(index - 64)) : _high & ~(1UL << (int)(index - 64));
                }
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        LitShaderMode = 0,
        ShadowMaps = 20,
        ContactShadows = 21,
        ScreenSpaceShadows = 34,
        SSR = 23,
        SSGI = 95,
        SSAO = 24,
        SubsurfaceScattering = 25,
        Volumetrics = 28,
        MotionVectors = 10,
        Refraction = 13,
        Distortion = 14,
        Postprocess = 15,
        CustomPostProcess = 39,
        AfterPostprocess = 17,
        Decals = 12,
        CustomPass = 6,
        ExposureControl = 83,
        EnableReflectionProbe = 41,
        EnablePlanarProbe = 42,
    }

    public partial struct FrameSettings
    {
        private BitArray128 _bits;

        public bool IsEnabled(FrameSettingsField field) => _bits[(uint)field];

        public void SetEnabled(FrameSettingsField field, bool value) => _bits[(uint)field] = value;
    }

    public partial struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode
        {
            Sky,
            Color,
            None,
        }

        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        public LayerMask volumeLayerMask;
    }
}
