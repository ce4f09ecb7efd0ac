// Stand-in of the Unity engine: DownloadHandlerBuffer, which keeps the response body in memory.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
        }

        public static string GetContent(UnityWebRequest www)
        {
            return www?.downloadHandler?.text;
        }
    }
}
