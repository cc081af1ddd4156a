// Stand-in for Rewired.Player (the input library is not here): no devices are read; each action's value is a state
// that a test or the start sets with SetButton/SetAxis. A state set during frame N (Time.frameCount) is read from
// frame N + 1 on, as real input is sampled at the start of a frame; the Down queries are true only in that frame.
// A value above 0 presses the action's button, below 0 its negative button.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        private readonly Dictionary<int, ActionState> states = new Dictionary<int, ActionState>();

        internal Player(int id)
        {
            this.id = id;
            controllers = new ControllerHelper(this);
        }

        public int id { get; }
        public ControllerHelper controllers { get; }

        // --- Input state set from outside (no devices here) ---

        public void SetButton(string actionName, bool pressed) => SetAxis(actionName, pressed ? 1f : 0f);

        public void SetAxis(string actionName, float value)
        {
            int actionId = ReInput.mapping.GetActionId(actionName);
            if (actionId < 0)
            {
                return;
            }
            if (!states.TryGetValue(actionId, out ActionState state))
            {
                state = new ActionState();
                states.Add(actionId, state);
            }
            state.Set(value, Time.frameCount);
            controllers.MarkActive();
        }

        // --- Reading ---

        public float GetAxis(int actionId) => Value(actionId);
        public float GetAxis(string actionName) => Value(Id(actionName));
        public Vector2 GetAxis2D(int xAxisActionId, int yAxisActionId) => new Vector2(Value(xAxisActionId), Value(yAxisActionId));
        public Vector2 GetAxis2D(string xAxisActionName, string yAxisActionName) => new Vector2(Value(Id(xAxisActionName)), Value(Id(yAxisActionName)));

        public bool GetButton(int actionId) => Value(actionId) > 0f;
        public bool GetButton(string actionName) => GetButton(Id(actionName));
        public bool GetButtonDown(int actionId) => Changed(actionId, out float before, out float after) && after > 0f && before <= 0f;
        public bool GetButtonDown(string actionName) => GetButtonDown(Id(actionName));

        public bool GetNegativeButton(int actionId) => Value(actionId) < 0f;
        public bool GetNegativeButton(string actionName) => GetNegativeButton(Id(actionName));
        public bool GetNegativeButtonDown(int actionId) => Changed(actionId, out float before, out float after) && after < 0f && before >= 0f;
        public bool GetNegativeButtonDown(string actionName) => GetNegativeButtonDown(Id(actionName));

        private static int Id(string actionName) => ReInput.mapping.GetActionId(actionName);

        private float Value(int actionId)
        {
            return states.TryGetValue(actionId, out ActionState state) ? state.ValueAt(Time.frameCount) : 0f;
        }

        private bool Changed(int actionId, out float before, out float after)
        {
            before = after = 0f;
            // A change is reported only in the frame where the latest set takes effect; later
            // frames give no Down until the action is set again.
            if (!states.TryGetValue(actionId, out ActionState state) || state.frame != Time.frameCount)
            {
                return false;
            }
            before = state.before;
            after = state.after;
            return true;
        }

        private sealed class ActionState
        {
            public float before;
            public float after;
            public int frame = int.MinValue;

            /// <summary>
            /// Before the frame in which a set takes effect, the prior value still reads: set to 1
            /// during frame 5, the action reads 0 in frame 5 and 1 from frame 6 on.
            /// </summary>
            public float ValueAt(int frameCount) => frameCount >= frame ? after : before;

            public void Set(float value, int frameCount)
            {
                // Only the first set in a frame saves the prior value, so a press and a release
                // both within frame 5 leave 0 before and 0 after, and there is no Down in frame 6.
                if (frame != frameCount + 1)
                {
                    before = ValueAt(frameCount);
                    frame = frameCount + 1;
                }
                after = value;
            }
        }

        // The controllers assigned to this player (Rewired's Player.ControllerHelper).
        public sealed class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Controller> list = new List<Controller>();
            private PlayerActiveControllerChangedDelegate lastActiveChanged;
            private Controller lastActive;

            internal ControllerHelper(Player player)
            {
                this.player = player;
            }

            public bool excludeFromControllerAutoAssignment { get; set; }

            public Controller GetLastActiveController() => lastActive;

            public bool ContainsController(Controller controller) => controller != null && list.Contains(controller);

            internal void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null)
                {
                    return;
                }
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.all)
                    {
                        if (other != player)
                        {
                            other.controllers.RemoveController(controller);
                        }
                    }
                }
                if (!list.Contains(controller))
                {
                    list.Add(controller);
                }
            }

            // Only the keyboard and the mouse exist: a joystick id finds nothing.
            public void AddController(ControllerType controllerType, int controllerId, bool removeFromOtherPlayers)
            {
                AddController(Find(controllerType, controllerId), removeFromOtherPlayers);
            }

            internal bool RemoveController(Controller controller)
            {
                if (controller == lastActive)
                {
                    lastActive = null;
                }
                return controller != null && list.Remove(controller);
            }

            public bool RemoveController(ControllerType controllerType, int controllerId)
            {
                return RemoveController(list.Find(x => x.type == controllerType && x.id == controllerId));
            }

            public void AddLastActiveControllerChangedDelegate(PlayerActiveControllerChangedDelegate callback) => lastActiveChanged += callback;
            public void RemoveLastActiveControllerChangedDelegate(PlayerActiveControllerChangedDelegate callback) => lastActiveChanged -= callback;
            public void ClearLastActiveControllerChangedDelegates() => lastActiveChanged = null;

            // Input set on the player counts as coming from its first controller (the keyboard for player 0).
            internal void MarkActive()
            {
                Controller controller = list.Count > 0 ? list[0] : null;
                if (controller == null)
                {
                    return;
                }
                if (controller != lastActive)
                {
                    lastActive = controller;
                    lastActiveChanged?.Invoke(player, controller);
                }
                ReInput.controllers.SetLastActive(controller);
            }

            private static Controller Find(ControllerType controllerType, int controllerId)
            {
                Controller controller = controllerType == ControllerType.Keyboard ? ReInput.controllers.Keyboard
                    : controllerType == ControllerType.Mouse ? ReInput.controllers.Mouse : null;
                // The keyboard and the mouse both have id 0 here, so any other id finds nothing.
                return controller != null && controller.id == controllerId ? controller : null;
            }
        }
    }
}
