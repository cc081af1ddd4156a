// Stand-in for UnityEngine.Networking: the game's files import the namespace but call nothing in it, and there is no
// network here; the type only makes the namespace exist.
using System;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
