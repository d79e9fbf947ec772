/*
 * Builds a hidden rig parked far below the scene and renders text from it into a RenderTexture on
 * demand. The rig is a root object holding a disabled orthographic camera that targets the
 * texture, and a world-space canvas with a solid panel and a TextMeshPro readout. Build first
 * tears down any earlier rig, then runs the stages in order: root, texture, camera, canvas, text.
 * The camera and canvas stages dereference _root, and the text stage dereferences _canvas, so each
 * stage must follow the ones it uses. Callers set Text and then call Render, which switches the
 * canvas on only for the capture. Destroy frees the texture and the root.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.Rendering;

/// <summary>
/// One parked world-space UI canvas rendered through a hidden orthographic camera onto a RenderTexture.
///
/// <para>Each stage counts toward <see cref="StagesBuilt"/>: root, texture, camera, canvas, readout. A restart
/// destroys whatever was built before (`Build` opens with `Destroy`).
/// </para>
/// </summary>
internal sealed class OffscreenTextRig
{
    /// <summary>
    /// Equals the number of Build* stages that increment _stagesBuilt, so a completed Build leaves
    /// StagesBuilt at this value.
    /// </summary>
    internal const int StageCount = 5;
    /// <summary>
    /// The canvas and the readout are placed on this layer, and the camera's culling mask admits
    /// only this layer, so the camera draws nothing else.
    /// </summary>
    private const int UiLayer = 5;

    private readonly string _name;
    private readonly OffscreenRigSlot _slot;
    private readonly int _width;
    private readonly int _height;
    private GameObject? _root;
    private Camera? _camera;
    private Canvas? _canvas;
    private RenderTexture? _texture;
    private TextMeshProUGUI? _text;
    /// <summary>
    /// Example: if texture creation fails, BuildRoot has already raised this to 1, then Destroy
    /// resets it to 0, so a failed Build reports 0 stages.
    /// </summary>
    private int _stagesBuilt;

    internal OffscreenTextRig(string name, OffscreenRigSlot slot, int width, int height)
    {
        _name = name;
        _slot = slot;
        _width = width;
        _height = height;
    }

    internal RenderTexture? Texture => _texture;
    internal TextMeshProUGUI? Text => _text;

    /// The stage counter alone does not imply capture-ready: render only once the root, camera, canvas and a
    /// created texture all exist.
    internal bool IsBuilt =>
        _root != null && _camera != null && _canvas != null && _texture != null && _texture.IsCreated();

    internal int StagesBuilt => _stagesBuilt;
    internal bool HasRoot => _root != null;

    internal bool Build(
        TMP_FontAsset font,
        TMP_SpriteAsset sprites,
        Color background,
        Color textColor,
        TextAlignmentOptions alignment)
    {
        // Tearing down first means a second Build releases the old texture and root rather than
        // leaving them alive.
        Destroy();
        BuildRoot();
        // On failure BuildTexture has already called Destroy, so the root is gone too and the rig
        // is empty.
        if (!BuildTexture())
        {
            return false;
        }

        BuildCamera(background);
        BuildCanvas(background);
        BuildText(font, sprites, textColor, alignment);
        return true;
    }

    internal void BuildRoot()
    {
        // Survives scene loads and is parked far below the scene, one slot per rig.
        _root = new GameObject("ZENRIRIX_" + _name + "Rig");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _root.transform.position = new Vector3(
            OffscreenRigParking.SlotX(_slot),
            -10000f,
            0f);
        _stagesBuilt++;
    }

    internal bool BuildTexture()
    {
        // Depth 0 requests no depth buffer, because the canvas is drawn flat. antiAliasing 1 means
        // a single sample per pixel.
        _texture = new RenderTexture(_width, _height, 0, RenderTextureFormat.ARGB32)
        {
            name = "ZENRIRIX_" + _name + "RT",
            // Bilinear + clamp keeps glyph edges soft and prevents them wrapping around the texture.
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            antiAliasing = 1
        };
        if (!_texture.Create())
        {
            Destroy();
            return false;
        }

        _stagesBuilt++;
        return true;
    }

    internal void BuildCamera(Color background)
    {
        var cameraObject = new GameObject(_name + "Camera");
        cameraObject.transform.SetParent(_root!.transform, false);
        // The canvas sits at local z 0, so the camera is 10 units in front of it, well inside the
        // 0.1 to 30 clip range.
        cameraObject.transform.localPosition = new Vector3(0f, 0f, -10f);

        _camera = cameraObject.AddComponent<Camera>();
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = background;
        _camera.orthographic = true;
        // Orthographic size is half the visible height. Example: a 512×256 rig gets size 128 and
        // aspect 2, so the view spans exactly the 512×256 canvas at one unit per texel.
        _camera.orthographicSize = _height * 0.5f;
        _camera.aspect = (float)_width / _height;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 30f;
        _camera.cullingMask = 1 << UiLayer;
        _camera.targetTexture = _texture;
        _camera.enabled = false; // Rendered manually from Render().

        // Clear to the camera's own background colour and see no volumes.
        var hdData = cameraObject.AddComponent<HDAdditionalCameraData>();
        hdData.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        hdData.backgroundColorHDR = _camera.backgroundColor;
        hdData.volumeLayerMask = 0;
        CameraRenderProfile.ApplyProfile(_camera, CameraRenderRole.Unlit);

        _stagesBuilt++;
    }

    internal void BuildCanvas(Color background)
    {
        var canvasObject = new GameObject(_name + "Canvas", typeof(RectTransform));
        canvasObject.transform.SetParent(_root!.transform, false);
        canvasObject.layer = UiLayer;

        _canvas = canvasObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.WorldSpace;
        // The camera set here is what the world-space canvas uses for the camera it renders
        // through.
        _canvas.worldCamera = _camera;

        // World Canvas rendering is driven manually after layout and TMP mesh updates in Render().
        _canvas.enabled = false;

        var rect = canvasObject.GetComponent<RectTransform>();
        // Matching the texture size lets the camera framing above cover the canvas edge to edge.
        rect.sizeDelta = new Vector2(_width, _height);

        // A solid background so the display reads as an object.
        var panel = canvasObject.AddComponent<Image>();
        panel.color = background;
        panel.raycastTarget = false;

        _stagesBuilt++;
    }

    internal void BuildText(
        TMP_FontAsset? font,
        TMP_SpriteAsset? sprites,
        Color textColor,
        TextAlignmentOptions alignment)
    {
        // The readout is parented to the canvas, so this stage needs BuildCanvas to have run.
        var rect = _canvas!.GetComponent<RectTransform>();

        var textObject = new GameObject("Readout", typeof(RectTransform));
        textObject.transform.SetParent(rect, false);
        textObject.layer = UiLayer;
        _text = textObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            _text.font = font;
        }

        if (sprites != null)
        {
            _text.spriteAsset = sprites;
        }

        _text.color = textColor;
        _text.alignment = alignment;
        _text.raycastTarget = false;

        _text.enableWordWrapping = true;
        _text.richText = true;
        // Auto-sizing picks a size between 18 and 72 that fits the rect minus the margin, and word
        // wrapping lets long readouts break across lines.
        _text.enableAutoSizing = true;
        _text.fontSizeMin = 18f;
        _text.fontSizeMax = 72f;
        // Pulled clear of the canvas edge so the largest glyphs cannot touch a side.
        _text.margin = new Vector4(16f, 12f, 16f, 12f);
        _text.text = string.Empty;

        // Anchors 0 to 1 with zero offsets stretch the readout over the whole canvas.
        var textRect = _text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        _stagesBuilt++;
    }

    /// Render the single frame now. The canvas is enabled only for the capture and then re-disabled; the
    /// texture persists across frames.
    internal void Render()
    {
        // Before Build, or after Destroy, nothing is drawn and the texture keeps whatever it last
        // held.
        if (_camera == null || _canvas == null)
        {
            return;
        }

        _canvas.enabled = true;
        try
        {
            // Layout and text geometry are brought up to date before the camera renders, so a text
            // change made this frame appears in the capture.
            Canvas.ForceUpdateCanvases();
            _text?.ForceMeshUpdate(true, true);
            _camera.Render();
        }
        finally
        {
            // The finally block switches the canvas off even if the render throws.
            _canvas.enabled = false;
        }
    }

    /// `Object.Destroy` on the root cascades to its children. Null-checked so a partial build can clean up.
    internal void Destroy()
    {
        _stagesBuilt = 0;
        if (_texture != null)
        {
            // Release frees the texture's GPU storage, and Destroy then removes the texture
            // object.
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }

        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        // These objects were children of the root and go with it. Clearing the fields makes
        // IsBuilt false.
        _camera = null;
        _canvas = null;
        _text = null;
    }
}
