// Stand-in for Unity's web requests (UnityEngine.Networking), written from the game's calls: UnityWebRequest
// does real HTTP through System.Net.Http on a worker, and reads file:// URLs from the disk; the request is done,
// and its operation's completed raised, at the end of the frame its answer came in, on the main thread as in
// Unity. DownloadHandlerAudioClip decodes WAV (PCM 8/16/24/32-bit or 32-bit float); other audio types fail with a
// data processing error, since the Player has no decoder for them.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal const string kHttpVerbGET = "GET";
        internal const string kHttpVerbHEAD = "HEAD";

        private static readonly HttpClient s_Client = new HttpClient();
        private static readonly List<UnityWebRequest> s_Pending = new List<UnityWebRequest>();

        private UnityWebRequestAsyncOperation m_Operation;
        private Task<Answer> m_Task;
        private readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        private long m_Received, m_Expected;
        private bool m_Disposed;

        /// <summary>What the worker brought back.</summary>
        private sealed class Answer
        {
            public long Code;
            public byte[] Data;
            public Result Result;
            public string Error;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD, null, null);

        private readonly string url, method;
        public DownloadHandler downloadHandler { get; }
        public UploadHandler uploadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long expected = Interlocked.Read(ref m_Expected);
                return expected > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref m_Received) / expected) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field values cannot be altered");
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            m_Operation = new UnityWebRequestAsyncOperation();
            byte[] body = uploadHandler?.data;
            string contentType = uploadHandler?.contentType;
            string target = url, verb = method;
            CancellationToken token = m_Cancel.Token;
            m_Task = Task.Run(() => Fetch(target, verb, body, contentType, token));
            s_Pending.Add(this);
            return m_Operation;
        }

        private async Task<Answer> Fetch(string target, string verb, byte[] body, string contentType, CancellationToken token)
        {
            Uri uri;
            if (!Uri.TryCreate(target, UriKind.Absolute, out uri))
                return new Answer { Result = Result.ConnectionError, Error = "Cannot resolve destination host" };
            if (uri.IsFile)
            {
                // A local file: no server, so no response code.
                try
                {
                    byte[] data = verb == kHttpVerbHEAD ? new byte[0] : File.ReadAllBytes(uri.LocalPath);
                    return new Answer { Result = Result.Success, Data = data };
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return new Answer { Result = Result.ConnectionError, Error = "Cannot connect to destination host" };
                }
            }
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(verb), uri))
                {
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        if (!string.IsNullOrEmpty(contentType)) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    }
                    using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        Interlocked.Exchange(ref m_Expected, response.Content.Headers.ContentLength ?? 0);
                        MemoryStream read = new MemoryStream();
                        using (Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                        {
                            byte[] buffer = new byte[81920];
                            int n;
                            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                read.Write(buffer, 0, n);
                                Interlocked.Add(ref m_Received, n);
                            }
                        }
                        int code = (int)response.StatusCode;
                        return new Answer
                        {
                            Code = code, Data = read.ToArray(),
                            Result = code >= 400 ? Result.ProtocolError : Result.Success,
                            Error = code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null,
                        };
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return new Answer { Result = Result.ConnectionError, Error = "Request aborted" };
            }
            catch (OperationCanceledException)
            {
                return new Answer { Result = Result.ConnectionError, Error = "Request timeout" };
            }
            catch (HttpRequestException e)
            {
                bool unresolved = e.InnerException is SocketException s && s.SocketErrorCode == SocketError.HostNotFound;
                return new Answer { Result = Result.ConnectionError, Error = unresolved ? "Cannot resolve destination host" : "Cannot connect to destination host" };
            }
        }

        /// <summary>Takes in the worker's answer once it is there; true when the request is done.</summary>
        private bool Finish()
        {
            if (m_Task == null || !m_Task.IsCompleted) return false;
            Answer answer = m_Task.IsFaulted || m_Task.IsCanceled
                ? new Answer { Result = Result.ConnectionError, Error = m_Task.Exception?.GetBaseException().Message ?? "Request aborted" }
                : m_Task.Result;
            responseCode = answer.Code;
            result = answer.Result;
            error = answer.Error;
            if (downloadHandler != null && answer.Data != null && !m_Disposed)
            {
                string failure = downloadHandler.Receive(answer.Data, this);
                if (failure != null && result == Result.Success)
                {
                    result = Result.DataProcessingError;
                    error = failure;
                }
            }
            isDone = true;
            return true;
        }

        private static void Poll()
        {
            foreach (UnityWebRequest request in s_Pending.ToArray())
            {
                if (!request.Finish()) continue;
                s_Pending.Remove(request);
                request.m_Operation.Complete();
            }
        }

        /// <summary>Drops the request; one still on its way ends as aborted.</summary>
        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Operation != null && !isDone) m_Cancel.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            Engine.EndOfFrame += Poll;
            Engine.Resetting += () => s_Pending.Clear();
        }
#pragma warning restore CA2255
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        public byte[] data => m_Data;

        /// <summary>Takes the body in; gives an error when it cannot be made into what the handler hands out.</summary>
        internal virtual string Receive(byte[] body, UnityWebRequest request)
        {
            m_Data = body;
            return null;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_Type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Type = audioType; }

        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        internal override string Receive(byte[] body, UnityWebRequest request)
        {
            base.Receive(body, request);
            if (request.result != UnityWebRequest.Result.Success) return null;
            if (m_Type != AudioType.WAV && m_Type != AudioType.UNKNOWN) return "Unable to decode the audio: no " + m_Type + " decoder";
            try
            {
                audioClip = Wav.Decode(body, "");
                return null;
            }
            catch (FormatException e)
            {
                return "Unable to decode the audio: " + e.Message;
            }
        }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data;
            contentType = "application/octet-stream";
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    /// <summary>A RIFF WAVE file to an AudioClip.</summary>
    internal static class Wav
    {
        internal static AudioClip Decode(byte[] file, string name)
        {
            if (file.Length < 12 || Tag(file, 0) != "RIFF" || Tag(file, 8) != "WAVE") throw new FormatException("not a RIFF WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            int at = 12;
            while (at + 8 <= file.Length)
            {
                string id = Tag(file, at);
                int size = BitConverter.ToInt32(file, at + 4);
                int body = at + 8;
                if (size < 0 || body + size > file.Length) size = file.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(file, body);
                    channels = BitConverter.ToUInt16(file, body + 2);
                    rate = BitConverter.ToInt32(file, body + 4);
                    bits = BitConverter.ToUInt16(file, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE carries the real format at the start of its sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(file, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0) throw new FormatException("the data chunk comes before a usable fmt chunk");
                    return Clip(file, body, size, format, channels, rate, bits, name);
                }
                at = body + size + (size & 1);
            }
            throw new FormatException("no data chunk");
        }

        private static AudioClip Clip(byte[] file, int start, int size, int format, int channels, int rate, int bits, string name)
        {
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (!pcm && !ieee) throw new FormatException("format " + format + " at " + bits + " bits is not PCM or 32-bit float");
            int bytes = bits / 8;
            int frames = size / (bytes * channels);
            if (frames <= 0) throw new FormatException("no samples");
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int p = start + i * bytes;
                switch (bits)
                {
                    case 8: samples[i] = (file[p] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(file, p) / 32768f; break;
                    case 24: samples[i] = ((file[p] | file[p + 1] << 8 | (sbyte)file[p + 2] << 16)) / 8388608f; break;
                    default: samples[i] = ieee ? BitConverter.ToSingle(file, p) : BitConverter.ToInt32(file, p) / 2147483648f; break;
                }
            }
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static string Tag(byte[] b, int at) => at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
    }
}
