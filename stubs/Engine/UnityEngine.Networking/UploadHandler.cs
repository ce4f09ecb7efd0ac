// Stand-in of the Unity engine: UploadHandler, the body that a UnityWebRequest sends.
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] Payload;
        internal volatile float ProgressValue;

        internal UploadHandler()
        {
        }

        public byte[] data => Payload;

        public string contentType { get; set; }

        public float progress => ProgressValue;

        public void Dispose()
        {
        }
    }
}
