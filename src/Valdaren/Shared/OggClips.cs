using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valdaren.Shared;

/// <summary>Help for loading .ogg audio files.</summary>
internal static class OggClips
{
    /// <summary>Starts reading the file. Pair with a matching End call.</summary>
    public static UnityEngine.Networking.UnityWebRequest Begin(string path, out string why)
    {
        why = null;
        // A missing file is reported through why with a null request instead of an exception, so
        // callers check the result before calling End.
        if (!System.IO.File.Exists(path)) { why = "Missing sound " + path; return null; }
        UnityEngine.Networking.UnityWebRequest request = null;
        try
        {
            request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            if (request.downloadHandler is UnityEngine.Networking.DownloadHandlerAudioClip h)
            {
                // kept compressed in memory, loaded whole rather than streamed
                h.compressed = true;
                h.streamAudio = false;
            }
            return request;
        }
        catch (System.Exception e)
        {
            why = "Couldn't start loading " + path + ": " + e.Message;
            // The request may already exist when a later step throws; it holds native resources,
            // so it is disposed here.
            request?.Dispose();
            return null;
        }
    }

    /// <summary>Completes a Begin. Returns null with why filled in when the file's no good.</summary>
    public static AudioClip End(UnityEngine.Networking.UnityWebRequest request, string path,
        string clipName, out string why)
    {
        why = null;
        try
        {
            // A failed request becomes an exception so every failure leaves through the same
            // catch.
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success) throw new System.IO.IOException(request.error);
            var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
            // A clip with no length counts as a failed load rather than a silent sound.
            if (clip == null || clip.length <= 0f) throw new System.IO.IOException("no audio in the file");
            clip.name = clipName;
            return clip;
        }
        catch (System.Exception e)
        {
            why = "Couldn't load " + path + ": " + e.Message;
            return null;
        }
        finally
        {
            // The request is always disposed, success or failure, so callers must not touch it
            // after End.
            request?.Dispose();
        }
    }
}
