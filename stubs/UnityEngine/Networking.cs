// Stand-in of UnityWebRequest and WWWForm: real HTTP through HttpClient (not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        internal virtual void Complete(string url) { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        /// <summary>
        /// The constructor ignores both of its arguments, and Complete always decodes the bytes as
        /// MP3, whereas Unity decodes by the audio type it is given.
        /// </summary>
        internal override void Complete(string url) => audioClip = AudioClip.FromMp3(data, Path.GetFileNameWithoutExtension(url));
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            var request = UnityWebRequest.Get(uri);
            request.downloadHandler = new DownloadHandlerAudioClip(uri, audioType);
            return request;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal Task task;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient();
        private readonly HttpMethod _method;
        private readonly HttpContent _content;

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        private UnityWebRequest(string url, HttpMethod method, HttpContent content)
        {
            this.url = url;
            _method = method;
            _content = content;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null);
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, HttpMethod.Post, new FormUrlEncodedContent(formData.fields));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.task = Task.Run(async () =>
            {
                try
                {
                    var uri = new Uri(url);
                    if (uri.IsFile)
                    {
                        downloadHandler.data = await File.ReadAllBytesAsync(uri.LocalPath);
                        responseCode = 200;
                    }
                    else
                    {
                        using var response = await Client.SendAsync(new HttpRequestMessage(_method, url) { Content = _content });
                        responseCode = (long)response.StatusCode;
                        downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                        if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    }
                    result = error == null ? Result.Success : Result.ProtocolError;
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.InnerException?.Message ?? e.Message;
                }
                try
                {
                    if (result == Result.Success) downloadHandler.Complete(url);
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = e.Message;
                }
                finally
                {
                    isDone = true;
                    op.isDone = true;
                }
            });
            return op;
        }

        public void Dispose() => _content?.Dispose();
    }
}
