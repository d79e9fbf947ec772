// Stand-in for UnityWebRequest as the plug-in uses it: requesting an audio clip from a local file
// URI. The request reads the file when sent; the clip it yields holds the file's name and bytes
// (nothing is decoded or played).
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    public partial class AudioClip
    {
        public byte[] Data { get; internal set; }
    }
}

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            Uri = uri;
            AudioType = audioType;
        }

        internal string Uri { get; }
        internal AudioType AudioType { get; }
        internal byte[] Bytes { get; private set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public YieldInstruction SendWebRequest()
        {
            try
            {
                Bytes = File.ReadAllBytes(new Uri(Uri).LocalPath);
                result = Result.Success;
            }
            catch (Exception exception)
            {
                result = Result.ConnectionError;
                error = exception.Message;
            }

            return null;
        }

        public void Dispose()
        {
        }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static partial class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.result == UnityWebRequest.Result.Success && www.AudioType != AudioType.UNKNOWN
                ? new AudioClip { name = Path.GetFileName(new Uri(www.Uri).LocalPath), Data = www.Bytes }
                : null;
    }
}
