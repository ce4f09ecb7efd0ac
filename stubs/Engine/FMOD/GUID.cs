// Stand-in of the FMOD audio library: GUID, the identity of a Studio event.
using System;

namespace FMOD
{
    [Serializable]
    public struct GUID
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;

        public override string ToString() => string.Format("{{{0:x8}-{1:x8}-{2:x8}-{3:x8}}}", Data1, Data2, Data3, Data4);
    }
}
