// Stand-in for Rewired.ReInput (the input library is not here): ready once an InputManager has awoken; its players,
// controllers (a keyboard and a mouse, no joysticks) and actions (defined by name on first use, as the editor data
// that lists them is not here).
using System;
using System.Collections.Generic;

namespace Rewired
{
    public delegate void ActiveControllerChangedDelegate(Controller controller);
    public delegate void PlayerActiveControllerChangedDelegate(Player player, Controller controller);

    public static class ReInput
    {
        public const int SystemPlayerId = 9999999;

        private static InputManager owner;

        public static bool isReady => owner;
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static ControllerHelper controllers { get; } = new ControllerHelper();
        public static MappingHelper mapping { get; } = new MappingHelper();

        internal static void Initialize(InputManager manager)
        {
            if (owner && owner != manager)
            {
                return;
            }
            Shutdown();
            owner = manager;
            for (int i = 0; i < manager.playerCount; i++)
            {
                Player player = new Player(i, "Player" + i);
                players.list.Add(player);
                players.all.Add(player);
            }
            players.all.Add(new Player(SystemPlayerId, "SYSTEM"));
            if (players.list.Count > 0)
            {
                players.list[0].controllers.AddController(controllers.Keyboard, false);
                players.list[0].controllers.AddController(controllers.Mouse, false);
            }
        }

        internal static void Shutdown(InputManager manager)
        {
            if (ReferenceEquals(owner, manager))
            {
                Shutdown();
            }
        }

        private static void Shutdown()
        {
            owner = null;
            players.list.Clear();
            players.all.Clear();
            controllers.Reset();
            mapping.Reset();
        }

        public sealed class PlayerHelper
        {
            internal readonly List<Player> list = new List<Player>();
            internal readonly List<Player> all = new List<Player>();

            public int playerCount => list.Count;
            public int allPlayerCount => all.Count;
            public IList<Player> Players => list.AsReadOnly();
            public IList<Player> AllPlayers => all.AsReadOnly();

            public Player GetPlayer(int playerId)
            {
                foreach (Player player in all)
                {
                    if (player.id == playerId)
                    {
                        return player;
                    }
                }
                return null;
            }

            public Player GetPlayer(string playerName)
            {
                return all.Find(x => x.name == playerName);
            }

            public Player GetSystemPlayer() => GetPlayer(SystemPlayerId);
        }

        public sealed class ControllerHelper
        {
            private ActiveControllerChangedDelegate lastActiveChanged;
            private Controller lastActive;

            public Keyboard Keyboard { get; } = new Keyboard();
            public Mouse Mouse { get; } = new Mouse();
            public int joystickCount => 0;
            public IList<Joystick> Joysticks { get; } = Array.AsReadOnly(new Joystick[0]);

            public Controller GetLastActiveController() => lastActive;

            // Keyboard until some controller has been used (it is the first device of a machine without joysticks).
            public ControllerType GetLastActiveControllerType() => lastActive != null ? lastActive.type : ControllerType.Keyboard;

            public void AddLastActiveControllerChangedDelegate(ActiveControllerChangedDelegate callback) => lastActiveChanged += callback;
            public void RemoveLastActiveControllerChangedDelegate(ActiveControllerChangedDelegate callback) => lastActiveChanged -= callback;

            // No joysticks are connected, so none is assigned.
            public int AutoAssignJoysticks() => 0;

            internal void SetLastActive(Controller controller)
            {
                if (controller == null || controller == lastActive)
                {
                    return;
                }
                lastActive = controller;
                lastActiveChanged?.Invoke(controller);
            }

            internal void Reset()
            {
                lastActive = null;
                lastActiveChanged = null;
            }
        }

        public sealed class MappingHelper
        {
            private readonly List<InputAction> actions = new List<InputAction>();

            public IList<InputAction> Actions => actions.AsReadOnly();

            public int GetActionId(string actionName)
            {
                InputAction action = GetAction(actionName);
                return action != null ? action.id : -1;
            }

            public InputAction GetAction(int actionId)
            {
                return actionId >= 0 && actionId < actions.Count ? actions[actionId] : null;
            }

            // An action is defined the first time its name is asked for.
            public InputAction GetAction(string actionName)
            {
                if (string.IsNullOrEmpty(actionName))
                {
                    return null;
                }
                InputAction action = actions.Find(x => x.name == actionName);
                if (action == null)
                {
                    action = new InputAction(actions.Count, actionName);
                    actions.Add(action);
                }
                return action;
            }

            internal void Reset() => actions.Clear();
        }
    }
}
