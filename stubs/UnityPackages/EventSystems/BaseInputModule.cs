// Stand-in for UnityEngine.EventSystems.BaseInputModule (Unity UI package): the base of the input modules (the Rewired
// stand-in's module derives from it); the EventSystem on the same GameObject runs the first enabled one every frame.
namespace UnityEngine.EventSystems
{
    public abstract partial class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }
}
