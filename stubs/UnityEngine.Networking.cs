// Stand-in for the Unity engine's web requests, as far as BiomeMusicPlugin loads audio files with
// them: a file URL is read at once and decoded for its length with NVorbis (OGG) or NAudio (WAV).
using System;
using NAudio.Wave;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string url;

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        // The URL is read as a file URL: percent escapes are decoded and # starts a fragment.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = null;
            try
            {
                path = new Uri(url).LocalPath;
                downloadHandler.Receive(path);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = path != null && !System.IO.File.Exists(path) ? Result.ConnectionError : Result.DataProcessingError;
                error = ex.Message;
            }
            // The file is read inside SendWebRequest, and the operation is done at once, unlike
            // Unity, which carries the request out over later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path);
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        AudioClip clip;

        public bool streamAudio { get; set; }

        public DownloadHandlerAudioClip(AudioType audioType) => type = audioType;

        internal override void Receive(string path)
        {
            if (type == AudioType.OGGVORBIS)
                using (VorbisReader ogg = new VorbisReader(path))
                    clip = AudioClip.Create("", (int)ogg.TotalSamples, ogg.Channels, ogg.SampleRate, streamAudio);
            else
                using (WaveFileReader wav = new WaveFileReader(path))
                    clip = AudioClip.Create("", (int)wav.SampleCount, wav.WaveFormat.Channels, wav.WaveFormat.SampleRate, streamAudio);
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }
}
