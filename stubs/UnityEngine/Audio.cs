// Stand-in for Unity's audio and its file loading: UnityWebRequestMultimedia.GetAudioClip reads a file URI
// (an unreadable or empty file is an error result), and AudioSource is a device that records what it was
// asked to play.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        MPEG = 13
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        // What the device was asked to play: clip name and volume, in order.
        public readonly List<KeyValuePair<string, float>> Played = new List<KeyValuePair<string, float>>();

        public bool playOnAwake { get; set; }

        public bool loop { get; set; }

        public float spatialBlend { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Played.Add(new KeyValuePair<string, float>(clip.name, volumeScale));
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string uri;
        internal byte[] data;

        internal UnityWebRequest(string uri)
        {
            this.uri = uri;
        }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>
        /// Reads the whole file at once and returns an operation that is already done, where Unity
        /// loads asynchronously over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                data = File.ReadAllBytes(new Uri(uri).LocalPath);
                result = data.Length > 0 ? Result.Success : Result.DataProcessingError;
                error = data.Length > 0 ? null : "Empty audio file";
            }
            catch (Exception exception)
            {
                result = Result.ConnectionError;
                error = "Cannot read file: " + exception.Message;
            }
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            operation.isDone = true;
            return operation;
        }

        public void Dispose()
        {
            data = null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>
        /// Returns a clip with no decoded samples whenever any bytes were read, where Unity decodes
        /// the audio data into the clip.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.data == null || www.data.Length == 0)
            {
                return null;
            }
            return new AudioClip();
        }
    }
}
