// Stand-in for Steamworks.Data.Achievement (Steam is not here): with no user signed in nothing can be unlocked or
// cleared, so both report failure.
namespace Steamworks.Data
{
    public struct Achievement
    {
        public string Identifier { get; }

        public bool Trigger(bool apply = true)
        {
            return false;
        }

        public bool Clear()
        {
            return false;
        }
    }
}
