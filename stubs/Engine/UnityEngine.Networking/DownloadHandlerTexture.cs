// Stand-in of the Unity engine: DownloadHandlerTexture, which turns a PNG or JPEG response into
// a Texture2D (Texture2D.LoadImage). The texture is made on first use (on the main thread), not
// on the worker thread that receives the body.
using System;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Stores the response body, setting error when it does not read as an image; texture decodes
    /// it once, on first access after the request is done, giving null before then or if decoding
    /// fails.
    /// </summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D decoded;
        private bool made;

        public DownloadHandlerTexture()
            : this(true)
        {
        }

        public DownloadHandlerTexture(bool readable)
        {
            this.readable = readable;
        }

        internal bool readable { get; }

        public Texture2D texture
        {
            get
            {
                if (!made && isDone)
                {
                    made = true;
                    byte[] bytes = data;
                    if (IsImage(bytes))
                    {
                        Texture2D tex = new Texture2D(2, 2);
                        if (tex.LoadImage(bytes, !readable))
                        {
                            decoded = tex;
                        }
                    }
                }
                return decoded;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www == null)
            {
                throw new ArgumentNullException(nameof(www));
            }
            if (!(www.downloadHandler is DownloadHandlerTexture handler))
            {
                throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerTexture.");
            }
            return handler.texture;
        }

        internal override bool Receive(byte[] body)
        {
            base.Receive(body);
            if (!IsImage(body))
            {
                error = "Failed to decode texture";
                return false;
            }
            return true;
        }

        private static bool IsImage(byte[] b)
        {
            return Texture2D.ReadImageSize(b, out _, out _, out _);
        }
    }
}
