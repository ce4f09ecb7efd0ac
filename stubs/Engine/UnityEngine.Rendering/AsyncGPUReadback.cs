// Stand-in of the Unity engine: AsyncGPUReadback. There is no GPU, so every request fails: its
// callback runs on the main thread at the next frame with hasError set.
using System;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;

        public int width { get; internal set; }

        public int height { get; internal set; }

        /// <summary>The read pixels (none: the request failed). An array stands in for the engine's NativeArray.</summary>
        public T[] GetData<T>() where T : struct
        {
            return new T[0];
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest
            {
                width = src != null ? src.width : 0,
                height = src != null ? src.height : 0
            };
            if (callback != null)
            {
                EngineLoop.MainThreadQueue.Enqueue(() => callback(request));
            }
            return request;
        }
    }
}
