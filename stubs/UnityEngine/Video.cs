// Stand-in of Unity's VideoPlayer (not Unity's code): no decoding and no picture; the time advances with the
// frames up to the length read from the file's mvhd box, then loopPointReached fires.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;

        private static readonly List<VideoPlayer> _players = new List<VideoPlayer>();
        private string _url;

        public string url
        {
            get => _url;
            set
            {
                _url = value;
                time = 0;
                length = MovieLength(value);
            }
        }

        public bool isPlaying { get; private set; }
        public double time { get; private set; }
        public double length { get; private set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        /// <summary>
        /// Empty here, so no audio is routed, unlike Unity.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        public void Play()
        {
            if (string.IsNullOrEmpty(url)) return;
            isPlaying = true;
            if (!_players.Contains(this)) _players.Add(this);
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0;
            _players.Remove(this);
        }

        internal static void StepAll(float deltaTime)
        {
            foreach (var player in _players.ToList())
            {
                if (player.destroyed) { _players.Remove(player); continue; }
                if (!player.isPlaying) continue;
                player.time += deltaTime;
                if (player.time < player.length) continue;
                player.Stop();
                player.loopPointReached?.Invoke(player);
            }
        }

        // Длительность ролика из атома mvhd (timescale и duration).
        private static double MovieLength(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                for (int i = 4; i + 32 < data.Length; i++)
                {
                    if (data[i] != 'm' || data[i + 1] != 'v' || data[i + 2] != 'h' || data[i + 3] != 'd') continue;
                    bool v1 = data[i + 4] == 1;
                    int at = i + 8 + (v1 ? 16 : 8);
                    double scale = BigEndian(data, at, 4);
                    double duration = BigEndian(data, at + 4, v1 ? 8 : 4);
                    return scale > 0 ? duration / scale : 0;
                }
            }
            catch (IOException)
            {
            }
            return 0;
        }

        private static long BigEndian(byte[] data, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
