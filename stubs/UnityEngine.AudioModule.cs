// Stand-in for the Unity engine's audio module and web requests (UnityEngine, UnityEngine.Networking): sources keep
// their settings and a playback clock; clips are decoded from local Ogg Vorbis files with NVorbis. No sound is output.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        internal AudioClip(int channels, int frequency, int samples) { this.channels = channels; this.frequency = frequency; this.samples = samples; }
        public int channels { get; }
        public int frequency { get; }
        public int samples { get; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioSource : Behaviour
    {
        // Nothing ticks audio, so the play position is worked out from the unscaled clock (audio ignores timeScale):
        // pos seconds into the clip at unscaled time at, advancing at pitch while on.
        AudioClip _clip;
        bool _on, _paused, _loop;
        float _pos, _at, _pitch = 1f;
        static float Now => Time.unscaledTime;
        float Raw => _on ? _pos + (Now - _at) * _pitch : _pos;
        bool Ended => _clip == null || !_loop && Raw >= _clip.length;
        void Rebase() { var t = time; if (_on && Ended) _on = false; _pos = t; _at = Now; }

        public AudioClip clip { get => _clip; set { _clip = value; _on = _paused = false; _pos = 0f; } }
        public bool loop { get => _loop; set { Rebase(); _loop = value; } }
        public float pitch { get => _pitch; set { Rebase(); _pitch = value; } }
        public float time
        {
            get
            {
                if (_clip == null || _on && Ended) return 0f;
                var t = Raw;
                return _loop && _clip.length > 0f ? t % _clip.length : t;
            }
            set { Rebase(); _pos = value; }
        }
        public bool isPlaying => _on && !Ended;
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }

        // Play restarts a source that is on; a stopped or paused one starts from its set time.
        public void Play() { if (_clip == null) return; _pos = _on ? 0f : _pos; _on = true; _paused = false; _at = Now; }
        public void Stop() { _on = _paused = false; _pos = 0f; }
        public void Pause() { if (!isPlaying) return; _pos = time; _on = false; _paused = true; }
        public void UnPause() { if (!_paused) return; _paused = false; _on = true; _at = Now; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;
        public UnityWebRequest webRequest { get; }
        public bool isDone => webRequest.isDone;
    }

    // Reads local (file://) URIs only; the whole transfer happens in SendWebRequest.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal UnityWebRequest(string url) => this.url = url;
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data = null;
            try { var uri = new Uri(url); if (uri.IsFile) data = File.ReadAllBytes(uri.LocalPath); }
            catch (Exception) { }
            if (data == null) (result, error) = (Result.ConnectionError, "Cannot connect to destination host");
            else if ((error = downloadHandler?.Receive(data)) != null) result = Result.DataProcessingError;
            else result = Result.Success;
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose() => downloadHandler = null;
    }

    public abstract class DownloadHandler
    {
        // Takes the downloaded bytes; returns an error text, or null when they were good.
        internal abstract string Receive(byte[] data);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        internal override string Receive(byte[] data)
        {
            try
            {
                // Decodes the whole stream, so a damaged file fails here and the length is what was really decoded.
                using var reader = new NVorbis.VorbisReader(new MemoryStream(data), true);
                var buffer = new float[4096 * reader.Channels];
                long frames = 0;
                int n;
                while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0) frames += n / reader.Channels;
                audioClip = new AudioClip(reader.Channels, reader.SampleRate, (int)frames);
                return null;
            }
            catch (Exception e) { return "Error decoding Ogg Vorbis audio: " + e.Message; }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
