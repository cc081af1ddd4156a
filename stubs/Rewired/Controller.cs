// Stand-in for Rewired's controllers (the input library is not here): the keyboard and the mouse are the only ones;
// no joystick is ever connected.
using System;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20
    }

    public abstract class Controller
    {
        protected Controller(ControllerType type)
        {
            this.type = type;
        }

        public int id => 0;
        public ControllerType type { get; }

        // Identifies a joystick model; the keyboard and mouse have none.
        public Guid hardwareTypeGuid => Guid.Empty;
    }

    public sealed class Keyboard : Controller
    {
        internal Keyboard() : base(ControllerType.Keyboard) { }
    }

    public sealed class Mouse : Controller
    {
        internal Mouse() : base(ControllerType.Mouse) { }
    }
}
