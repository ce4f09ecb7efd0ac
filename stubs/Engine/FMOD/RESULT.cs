// Stand-in of the FMOD audio library: RESULT, the result code of every FMOD call.
namespace FMOD
{
    public enum RESULT
    {
        OK = 0,
        ERR_INVALID_HANDLE = 30
    }
}
