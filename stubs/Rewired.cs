// Stand-in for Rewired, the input library, which cannot be had here: an input slot's player and
// its controllers, where the scene sets which slots have a keyboard or joysticks.
using System.Collections.Generic;

namespace Rewired
{
    public sealed class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();

        public sealed class ControllerHelper
        {
            public bool hasKeyboard;
            public readonly List<Joystick> Joysticks = new List<Joystick>();

            public int joystickCount
            {
                get { return Joysticks.Count; }
            }
        }
    }

    public sealed class Joystick
    {
    }
}
