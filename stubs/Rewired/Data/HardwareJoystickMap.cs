// Stand-in for Rewired.Data.Mapping.HardwareJoystickMap (the input library is not here): the asset describing one
// joystick model, identified by its hardware Guid.
using System;
using UnityEngine;

namespace Rewired.Data.Mapping
{
    public class HardwareJoystickMap : ScriptableObject
    {
        public Guid Guid { get; set; }
    }
}
