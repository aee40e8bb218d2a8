// Stand-in of Unity's VideoPlayer: plays a file by its url in name only, no decoding or picture (not Unity's code).
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = !string.IsNullOrEmpty(url);
        public void Stop() => isPlaying = false;
    }
}
