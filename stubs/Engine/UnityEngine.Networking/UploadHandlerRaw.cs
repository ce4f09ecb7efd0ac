// Stand-in of the Unity engine: UploadHandlerRaw, a request body of raw bytes.
namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Payload = data == null ? null : (byte[])data.Clone();
        }
    }
}
