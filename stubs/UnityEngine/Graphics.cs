// Stand-in of Unity's textures, canvases and audio: data holders, no renderer and no sound card (not Unity's code).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Both calls discard the pixel data, so the texture keeps only its size, unlike Unity,
        /// which stores and uploads the pixels.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }

        // Размер картинки из заголовка PNG или JPEG.
        public bool LoadImage(byte[] data)
        {
            // Only width and height are read, from the PNG IHDR chunk or the first JPEG SOF
            // marker, and no pixels are decoded, unlike Unity, which decodes the whole image.
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return true;
            }
            for (int i = 2; data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                int marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BigEndian(data, i + 5, 2);
                    width = BigEndian(data, i + 7, 2);
                    return true;
                }
                i += 2 + BigEndian(data, i + 2, 2);
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }

    public class RenderTexture : Texture
    {
        private bool _created;
        public int antiAliasing { get; set; } = 1;
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTexture source) : this(source.width, source.height, source.depth, source.format) { }

        /// <summary>
        /// Only a flag changes and no GPU memory is allocated, unlike Unity.
        /// </summary>
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped, unlike Unity, which stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Font : Object
    {
        public string path { get; }
        public Font() { }
        public Font(string name) { path = name; this.name = Path.GetFileNameWithoutExtension(name); }
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class Canvas : Behaviour
    {
        public int targetDisplay { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera, pivot, rotation and scale are ignored and the result is always true,
            // while Unity projects through the camera and returns false when the point misses the
            // rectangle's plane.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13 }

    // Клип из MP3: длина — из кадров MPEG (NLayer), звука нет.
    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = (float)lengthSamples / frequency };

        internal static AudioClip FromMp3(byte[] data, string name)
        {
            using var mp3 = new NLayer.MpegFile(new MemoryStream(data));
            float seconds = (float)mp3.Duration.TotalSeconds;
            if (seconds <= 0f) throw new InvalidDataException("no MPEG audio frames");
            return new AudioClip { length = seconds, name = name };
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            byte B(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            return $"{B(color.r):X2}{B(color.g):X2}{B(color.b):X2}{B(color.a):X2}";
        }
    }

    // Источник звука: время идёт с кадрами, в конце клипа воспроизведение останавливается.
    public class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> _playing = new List<AudioSource>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        private bool _paused;
        private float _delay;

        public void Play()
        {
            if (clip == null) return;
            time = 0f;
            _delay = 0f;
            isPlaying = true;
            _paused = false;
            if (!_playing.Contains(this)) _playing.Add(this);
        }

        // Запуск через delay секунд: до тех пор время клипа стоит на месте.
        public void PlayDelayed(float delay)
        {
            Play();
            _delay = delay;
        }

        public void Stop()
        {
            isPlaying = false;
            _paused = false;
            _delay = 0f;
            time = 0f;
            _playing.Remove(this);
        }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            isPlaying = true;
            _paused = false;
        }

        internal static void StepAll(float deltaTime)
        {
            foreach (var source in _playing.ToList())
            {
                if (source.destroyed) { _playing.Remove(source); continue; }
                if (!source.isPlaying) continue;
                if (source._delay > 0f)
                {
                    source._delay -= deltaTime;
                    continue;
                }
                source.time += deltaTime;
                if (source.time < source.clip.length) continue;
                if (source.loop) source.time %= Mathf.Max(source.clip.length, 0.001f);
                else source.Stop();
            }
        }
    }
}
