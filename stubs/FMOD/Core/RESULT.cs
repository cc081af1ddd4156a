// Stand-in for FMOD.RESULT (the FMOD audio engine is not here): the result codes the game reads, with the engine's documented values.
namespace FMOD
{
    public enum RESULT : int
    {
        OK,
        ERR_FILE_NOTFOUND = 18,
        ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31,
        ERR_EVENT_NOTFOUND = 74
    }
}
