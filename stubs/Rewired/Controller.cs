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
        protected Controller(ControllerType type, string name)
        {
            this.type = type;
            this.name = name;
        }

        public int id => 0;
        public ControllerType type { get; }
        public string name { get; }
        public string hardwareName => name;
        public bool isConnected => true;
        public bool enabled { get; set; } = true;
        public virtual Guid hardwareTypeGuid => Guid.Empty;
    }

    public sealed class Keyboard : Controller
    {
        internal Keyboard() : base(ControllerType.Keyboard, "Keyboard") { }
    }

    public sealed class Mouse : Controller
    {
        internal Mouse() : base(ControllerType.Mouse, "Mouse") { }
    }

    public sealed class Joystick : Controller
    {
        private Joystick() : base(ControllerType.Joystick, "Joystick") { }
    }
}
