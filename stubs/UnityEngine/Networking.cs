// Stand-in for the Unity engine's web requests (see README.md): GetAudioClip decodes a local file:// MP3 (NLayer), OGG
// (NVorbis) or WAV (NAudio) into an AudioClip. The decode runs when the request is sent, so the operation is done at once.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_data;

        // Fills the handler from a local file; returns the failure (result and message) or null on success.
        internal virtual (UnityWebRequest.Result, string)? Receive(string path)
        {
            m_data = File.ReadAllBytes(path);
            return null;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_audioType;
        private AudioClip m_clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_audioType = audioType; }

        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        // The clip of a finished request, or null when it failed.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (www.downloadHandler is not DownloadHandlerAudioClip h)
                throw new InvalidOperationException("The UnityWebRequest's download handler is not a DownloadHandlerAudioClip");
            return www.result == UnityWebRequest.Result.Success ? h.m_clip : null;
        }

        internal override (UnityWebRequest.Result, string)? Receive(string path)
        {
            AudioType type = m_audioType;
            if (type == AudioType.UNKNOWN)
            {
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".mp3": type = AudioType.MPEG; break;
                    case ".ogg": type = AudioType.OGGVORBIS; break;
                    case ".wav": type = AudioType.WAV; break;
                }
            }
            float[] samples;
            int channels, rate;
            try
            {
                switch (type)
                {
                    case AudioType.MPEG: DecodeMp3(path, out samples, out channels, out rate); break;
                    case AudioType.OGGVORBIS: DecodeOgg(path, out samples, out channels, out rate); break;
                    case AudioType.WAV: DecodeWav(path, out samples, out channels, out rate); break;
                    default: return (UnityWebRequest.Result.DataProcessingError, "Audio type " + type + " is not supported");
                }
            }
            catch (Exception e)
            {
                return (UnityWebRequest.Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"\" (FMOD error: Unsupported file or audio format. ) " + e.Message);
            }
            if (samples.Length == 0 || channels <= 0 || rate <= 0)
                return (UnityWebRequest.Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"\" (FMOD error: Unsupported file or audio format. )");
            m_clip = AudioClip.FromSamples("", samples, channels, rate);
            // streamAudio and compressed only change the load type the clip reports. The samples
            // are always fully decoded into memory here, whereas in Unity streamAudio streams the
            // clip and compressed keeps it compressed.
            m_clip.m_loadType = streamAudio ? AudioClipLoadType.Streaming
                : compressed ? AudioClipLoadType.CompressedInMemory : AudioClipLoadType.DecompressOnLoad;
            return null;
        }

        private static void DecodeMp3(string path, out float[] samples, out int channels, out int rate)
        {
            using var mp3 = new NLayer.MpegFile(path);
            channels = mp3.Channels;
            rate = mp3.SampleRate;
            samples = ReadAll((buf, n) => mp3.ReadSamples(buf, 0, n), channels);
        }

        private static void DecodeOgg(string path, out float[] samples, out int channels, out int rate)
        {
            using var ogg = new NVorbis.VorbisReader(path);
            channels = ogg.Channels;
            rate = ogg.SampleRate;
            samples = ReadAll((buf, n) => ogg.ReadSamples(buf, 0, n), channels);
        }

        private static void DecodeWav(string path, out float[] samples, out int channels, out int rate)
        {
            using var wav = new NAudio.Wave.WaveFileReader(path);
            channels = wav.WaveFormat.Channels;
            rate = wav.WaveFormat.SampleRate;
            NAudio.Wave.ISampleProvider provider = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(wav);
            samples = ReadAll((buf, n) => provider.Read(buf.AsSpan(0, n)), channels);
        }

        private static float[] ReadAll(Func<float[], int, int> read, int channels)
        {
            int chunk = 16384 * Math.Max(1, channels);
            var chunks = new List<(float[] data, int count)>();
            long total = 0;
            while (true)
            {
                var buffer = new float[chunk];
                int n = read(buffer, chunk);
                if (n <= 0) break;
                chunks.Add((buffer, n));
                total += n;
            }
            total -= total % Math.Max(1, channels);
            var all = new float[total];
            long at = 0;
            foreach (var (data, count) in chunks)
            {
                int take = (int)Math.Min(count, total - at);
                if (take <= 0) break;
                Array.Copy(data, 0, all, at, take);
                at += take;
            }
            return all;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";

        private UnityWebRequestAsyncOperation m_operation;
        private bool m_disposed;

        /// <summary>
        /// The constructor is internal and takes no upload handler, so callers cannot build a
        /// request themselves as Unity's public constructors allow. Requests come only from
        /// UnityWebRequestMultimedia.GetAudioClip.
        /// </summary>
        internal UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // Only local files are reachable: a file:// address is read (and decoded by the handler) right away.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent multiple times");
            m_operation = new UnityWebRequestAsyncOperation();
            Run();
            m_operation.isDone = true;
            return m_operation;
        }

        private void Run()
        {
            string path = null;
            try
            {
                var uri = new Uri(url ?? "", UriKind.Absolute);
                if (uri.IsFile) path = uri.LocalPath;
            }
            catch (UriFormatException)
            {
                if (!string.IsNullOrEmpty(url) && Path.IsPathRooted(url)) path = url;
            }
            if (path == null || !File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            try
            {
                var failure = downloadHandler != null ? downloadHandler.Receive(path) : null;
                if (failure.HasValue)
                {
                    Fail(failure.Value.Item1, failure.Value.Item2);
                    return;
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, e.Message);
            }
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType));
    }
}
