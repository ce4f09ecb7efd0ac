// Stand-in of the Unity engine: UnityWebRequestAsyncOperation, the operation that
// UnityWebRequest.SendWebRequest returns; it is done when its request is done.
using UnityEngine;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
            DoneCheck = () => request.isDone;
        }

        public UnityWebRequest webRequest { get; }
    }
}
