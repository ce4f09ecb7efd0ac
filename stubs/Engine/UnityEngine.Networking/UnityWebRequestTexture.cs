// Stand-in of the Unity engine: UnityWebRequestTexture, a GET request whose body is a texture.
namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return GetTexture(uri, false);
        }

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            UnityWebRequest request = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET);
            request.downloadHandler = new DownloadHandlerTexture(!nonReadable);
            return request;
        }
    }
}
