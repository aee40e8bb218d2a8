/*
 * Resizes two RenderTextures together to one of five fixed resolutions chosen from a TextMeshPro
 * dropdown. Awake checks the references, optionally swaps in runtime copies of both textures, then
 * builds the dropdown and applies the stored or first resolution. OnEnable and OnDisable attach
 * and detach the change handler. Each change saves the index to PlayerPrefs when saving is on and
 * recreates both textures at the new size. Awake also turns off vSync and sets a 60 fps target for
 * the whole application.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ResolutionSwitch : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private TMP_Dropdown dropdownTmp;
    
    [Header("Options")]
    [Tooltip("Если включено — создаст runtime-копии RenderTexture, чтобы безопасно менять размер (особенно если RT это asset).")]
    [SerializeField] private bool makeRuntimeCopies = true;
    
    [Tooltip("Сохранять ли выбранное разрешение между запусками (PlayerPrefs).")]
    [SerializeField] private bool saveSelection = true;

    [Header("RenderTextures")]
    [SerializeField] private RenderTexture renderTextureA;
    [SerializeField] private RenderTexture renderTextureB;

    private const string PrefKey = "ResolutionSwitch.DropdownIndex";

    /// <summary>
    /// Dropdown index i maps to _options[i], and PlayerPrefs stores that index, so reordering this
    /// list changes what saved values mean.
    /// </summary>
    private readonly List<ResolutionOption> _options = new()
    {
        new ResolutionOption(854, 480, "480p (854×480)"),
        new ResolutionOption(1280, 720, "720p (1280×720)"),
        new ResolutionOption(1920, 1080, "1080p (1920×1080)"),
        new ResolutionOption(2560, 1440, "1440p (2560×1440)"),
        new ResolutionOption(3840, 2160, "4K UHD (3840×2160)"),
    };

    [System.Serializable]
    private readonly struct ResolutionOption
    {
        public readonly int Width;
        public readonly int Height;
        public readonly string Label;

        public ResolutionOption(int w, int h, string label)
        {
            Width = w;
            Height = h;
            Label = label;
        }
    }

    private void Awake()
    {
        // Отключаем vSync, чтобы targetFrameRate реально работал
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
        
        if (dropdownTmp == null)
        {
            Debug.LogError("ResolutionSwitch: dropdownTmp не назначен.");
            // Disabling the component inside Awake means OnEnable does not run, so no handler is
            // attached to a missing dropdown.
            enabled = false;
            return;
        }

        if (renderTextureA == null || renderTextureB == null)
        {
            Debug.LogError("ResolutionSwitch: renderTextureA и/или renderTextureB не назначены.");
            enabled = false;
            return;
        }

        // Если RenderTexture у тебя — asset, то Resize/Release будут ломать его логику.
        // Делаем runtime-копии, которые можно спокойно менять.
        if (makeRuntimeCopies)
        {
            // From here on, the fields point at the copies, and all later resizing works on them.
            renderTextureA = EnsureRuntimeCopy(renderTextureA, "RT_A_Runtime");
            renderTextureB = EnsureRuntimeCopy(renderTextureB, "RT_B_Runtime");
        }

        BuildDropdown();
    }

    private void OnEnable()
    {
        dropdownTmp.onValueChanged.AddListener(OnDropdownChanged);
    }

    private void OnDisable()
    {
        dropdownTmp.onValueChanged.RemoveListener(OnDropdownChanged);
    }

    private void OnDestroy()
    {
        // runtime-копии создал этот компонент — он их и уничтожает
        if (makeRuntimeCopies && enabled)
        {
            // The enabled check skips destruction when Awake disabled the component before making
            // any copies.
            Destroy(renderTextureA);
            Destroy(renderTextureB);
        }
    }

    private void BuildDropdown()
    {
        dropdownTmp.ClearOptions();

        var labels = new List<string>(_options.Count);
        for (var i = 0; i < _options.Count; i++)
            labels.Add(_options[i].Label);

        dropdownTmp.AddOptions(labels);

        // A stored index outside 0..4, such as 7, is clamped to 4; with saving off, the first
        // option (480p) is used.
        var idx = 0;
        if (saveSelection)
            idx = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 0), 0, _options.Count - 1);

        // The handler is attached only later in OnEnable, and this call does not notify anyway, so
        // the resolution is applied directly on the next line.
        dropdownTmp.SetValueWithoutNotify(idx);
        ApplyResolution(_options[idx]);
        dropdownTmp.RefreshShownValue();
    }

    private void OnDropdownChanged(int index)
    {
        // Out-of-range indexes are ignored without saving or resizing.
        if (index < 0 || index >= _options.Count)
            return;

        if (saveSelection)
            PlayerPrefs.SetInt(PrefKey, index);

        ApplyResolution(_options[index]);
    }

    private void ApplyResolution(ResolutionOption opt)
    {
        ResizeRenderTexture(renderTextureA, opt.Width, opt.Height);
        ResizeRenderTexture(renderTextureB, opt.Width, opt.Height);
    }

    private static void ResizeRenderTexture(RenderTexture rt, int width, int height)
    {
        if (rt == null)
            return;

        // Если уже нужного размера - не трогаем
        if (rt.width == width && rt.height == height && rt.IsCreated())
            return;

        // The created GPU resource is released so the new width and height take effect when Create
        // runs.
        if (rt.IsCreated())
            rt.Release();

        rt.width  = width;
        rt.height = height;
        rt.Create();
    }

    private static RenderTexture EnsureRuntimeCopy(RenderTexture source, string name)
    {
        if (source == null) return null;

        // The copy is built from the source's settings, given a readable name and created at once
        // so it is ready before the first resize.
        var copy = new RenderTexture(source)
        {
            name = name
        };

        // На всякий случай гарантируем создание
        if (copy.IsCreated()) copy.Release();
        copy.Create();

        // Камеры и картинки, что выводили исходную текстуру, выводят копию
        foreach (var cam in FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (cam.targetTexture == source) cam.targetTexture = copy;
        foreach (var image in FindObjectsByType<RawImage>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (image.texture == source) image.texture = copy;
        // Only cameras and RawImages present when Awake runs, inactive ones included, are
        // redirected to the copy.
        return copy;
    }

    /// <summary>
    /// Можно вызвать из другого скрипта/UI, если захочешь сменить разрешение без dropdown.
    /// </summary>
    public void SetResolutionByIndex(int index)
    {
        if (index < 0 || index >= _options.Count) return;
        dropdownTmp.SetValueWithoutNotify(index);
        dropdownTmp.RefreshShownValue();
        // Goes through OnDropdownChanged so the index is saved and applied just as a user's pick
        // would be.
        OnDropdownChanged(index);
    }
}
