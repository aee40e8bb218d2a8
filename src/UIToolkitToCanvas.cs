/*
 * Renders a UI Toolkit document into a RenderTexture sized to a target RectTransform and shows it
 * through a RawImage on a uGUI canvas. Enabling clones the panel settings and builds the texture.
 * Each frame the target size is checked, and when it changes the texture, panel settings and image
 * are rebuilt in that order, since the latter two point at the new texture. A custom
 * screen-to-panel mapping turns pointer positions on the RawImage into panel coordinates.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class UIToolkitToCanvas : MonoBehaviour {
    [Header("Target Canvas")]
    [SerializeField] private RectTransform _targetCanvas;
    public RawImage _outputRawImage;

    [SerializeField] private FilterMode _filterMode = FilterMode.Bilinear;
    [Header("Render Settings")]
    [SerializeField] private RenderTextureFormat _format = RenderTextureFormat.ARGB32;
    [SerializeField] private int _antiAliasing = 4;
    [SerializeField] private PanelSettings panelSettings;
    public UIDocument _uiDocument;
    public RenderTexture _renderTexture;
    /// <summary>
    /// Last texture size applied, in whole pixels.
    /// </summary>
    private Vector2 _lastSize;

    private void Awake() {
    }

    void OnEnable() {
        _uiDocument = GetComponent<UIDocument>();
        // Works on a copy so the edits below leave the shared asset untouched.
        _uiDocument.panelSettings = Instantiate(panelSettings);
        if(_targetCanvas == null) {
            _targetCanvas = GetComponent<RectTransform>();
        }
        UpdateRender(true);
    }

    void OnDisable() {
        ReleaseTexture();
        Destroy(_uiDocument.panelSettings); // копия из OnEnable; при включении создаётся новая
    }

    void Update() {
        if(_targetCanvas == null) {
            return;
        }
        var currentSize = _targetCanvas.rect.size;
        // The raw size can be fractional while _lastSize holds rounded values, so this may fire
        // every frame. UpdateRender's rounded comparison then returns early.
        if(_lastSize != currentSize) {
            UpdateRender(false);
        }
    }

    private void UpdateRender(bool force) {
        var rect = _targetCanvas.rect;
        // Rounded and clamped to at least 1, so a collapsed rect still gets a 1×1 texture.
        int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
        int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));

        Vector2 size = new Vector2(width, height);
        if(!force && _lastSize == size) { return; }
        _lastSize = size;

        SetupRenderTexture(width, height);
        SetupPanelSettings(width, height);
        SetupRawImage();
    }

    private void SetupRenderTexture(int width, int height) {
        ReleaseTexture();

        // Gets a 24-bit depth buffer. The old texture was freed just before.
        _renderTexture = new RenderTexture(width, height, 24, _format) {
            filterMode = _filterMode,
            antiAliasing = _antiAliasing
        };
        _renderTexture.Create();
    }

    private void SetupPanelSettings(int width, int height) {
        if(_uiDocument.panelSettings == null) { return; }

        _uiDocument.panelSettings.targetTexture = _renderTexture;
        // Keeps the reference width but matches the height to the texture.
        _uiDocument.panelSettings.referenceResolution = new Vector2Int(_uiDocument.panelSettings.referenceResolution.x, height);
        _uiDocument.panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        _uiDocument.panelSettings.scale = 1;

        // The closure captures this call's width, which is why it is registered again on each
        // resize. X scales the pointer's place across the image to texture pixels, so the image
        // centre maps to width/2. Y adds the image height plus 2.5% of screen height, which is 27
        // px on a 1080-px screen.
        _uiDocument.panelSettings.SetScreenToPanelSpaceFunction(screenPosition => {
            var outputRectTransform = _outputRawImage.rectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(outputRectTransform, screenPosition, null, out var localPoint);
            var rect = outputRectTransform.rect;
            var x = ((localPoint.x - rect.x) / rect.width) * width;
            var pixelCorrection = Screen.height * 0.025f;
            var y = localPoint.y + rect.height + pixelCorrection;

            return new Vector2(x, y);
        });
    }

    private void SetupRawImage() {
        if(_outputRawImage == null) { return; }

        _outputRawImage.texture = _renderTexture;
        // Stretches the image to fill its parent exactly.
        var rt = _outputRawImage.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private void ReleaseTexture() {
        if(_renderTexture != null) {
            // Release frees the GPU memory and Destroy removes the object. Nulling the field makes
            // repeat calls do nothing.
            _renderTexture.Release();
            Destroy(_renderTexture);
            _renderTexture = null;
        }
    }
}
