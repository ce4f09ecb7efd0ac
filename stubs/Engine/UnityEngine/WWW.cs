// Stand-in of the Unity engine: WWW, the legacy web request (a UnityWebRequest GET underneath,
// file:// URLs included). The audio clip it gives carries no sound.
using System;
using System.IO;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly UnityWebRequest request;

        public WWW(string url)
        {
            request = UnityWebRequest.Get(url);
            request.SendWebRequest();
        }

        public override bool keepWaiting => !request.isDone;

        public bool isDone => request.isDone;

        public string error => request.isDone ? request.error : null;

        public AudioClip GetAudioClip()
        {
            string name = "";
            if (Uri.TryCreate(request.url, UriKind.Absolute, out Uri uri))
            {
                name = Path.GetFileNameWithoutExtension(uri.AbsolutePath);
            }
            return new AudioClip(name, 0, 1, 44100);
        }

        public void Dispose()
        {
            request.Dispose();
        }
    }
}
