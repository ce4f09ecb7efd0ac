// Stand-in of the Unity engine: DownloadHandler, which receives the body of a UnityWebRequest's
// response. The request fills it on a worker thread before it reports done.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        private volatile byte[] received;
        internal string Charset;

        internal DownloadHandler()
        {
        }

        public byte[] data => received ?? Array.Empty<byte>();

        public string text
        {
            get
            {
                byte[] bytes = data;
                return TextEncoding().GetString(bytes);
            }
        }

        public bool isDone { get; internal set; }

        public string error { get; internal set; }

        /// <summary>Stand-in internal: takes the body; returns false when the handler cannot use it.</summary>
        internal virtual bool Receive(byte[] body)
        {
            received = body;
            return true;
        }

        private Encoding TextEncoding()
        {
            if (!string.IsNullOrEmpty(Charset))
            {
                try
                {
                    return Encoding.GetEncoding(Charset.Trim('"', '\'', ' '));
                }
                catch (ArgumentException)
                {
                }
            }
            return Encoding.UTF8;
        }

        public virtual void Dispose()
        {
        }
    }
}
