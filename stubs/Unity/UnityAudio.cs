// Stand-in for Unity's audio clips and web requests: a request for a file that exists completes with a clip named after it; nothing is played.
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, WAV, MPEG }

    public class AudioClip : Object { }

    // The game's built-in resources: every asset asked for is there, named after its path.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object, new() => new T { name = path.Substring(path.LastIndexOf('/') + 1) };
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : System.IDisposable
    {
        internal string uri;
        public bool isDone;
        public bool isNetworkError;
        public bool isHttpError;
        public string error;
        internal AudioClip clip;

        public void SendWebRequest()
        {
            string path = uri.StartsWith("file://") ? uri.Substring("file://".Length) : uri;
            if (File.Exists(path)) clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            else
            {
                isNetworkError = true;
                error = "Cannot connect to destination host";
            }
            isDone = true;
        }

        // Nothing native is held here.
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
