// Stand-in for Rewired.ReInput (the input library is not here): ready once an InputManager has awoken; its players,
// controllers (a keyboard and a mouse, no joysticks) and actions (defined by name on first use, as the editor data
// that lists them is not here; like ids read from that data, an action keeps its id for the life of the process, so
// ids the game caches in static fields stay right when the input manager is made again).
using System.Collections.Generic;

namespace Rewired
{
    public delegate void ActiveControllerChangedDelegate(Controller controller);
    public delegate void PlayerActiveControllerChangedDelegate(Player player, Controller controller);

    public static class ReInput
    {
        private const int SystemPlayerId = 9999999;

        private static InputManager owner;

        public static bool isReady => owner;
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static ControllerHelper controllers { get; } = new ControllerHelper();
        public static MappingHelper mapping { get; } = new MappingHelper();

        internal static void Initialize(InputManager manager)
        {
            Shutdown();
            owner = manager;
            for (int i = 0; i < manager.playerCount; i++)
            {
                Player player = new Player(i);
                players.list.Add(player);
                players.all.Add(player);
            }
            players.all.Add(new Player(SystemPlayerId));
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
        }

        public sealed class PlayerHelper
        {
            internal readonly List<Player> list = new List<Player>();
            internal readonly List<Player> all = new List<Player>();

            public int playerCount => list.Count;
            public int allPlayerCount => all.Count;
            public IList<Player> Players => list.AsReadOnly();

            // Null for an id no player has.
            public Player GetPlayer(int playerId) => all.Find(x => x.id == playerId);
        }

        public sealed class ControllerHelper
        {
            private ActiveControllerChangedDelegate lastActiveChanged;
            private Controller lastActive;

            internal Keyboard Keyboard { get; } = new Keyboard();
            internal Mouse Mouse { get; } = new Mouse();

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

            // An action is defined the first time its name is asked for; -1 for no name.
            public int GetActionId(string actionName)
            {
                if (string.IsNullOrEmpty(actionName))
                {
                    return -1;
                }
                InputAction action = actions.Find(x => x.name == actionName);
                if (action == null)
                {
                    action = new InputAction(actions.Count, actionName);
                    actions.Add(action);
                }
                return action.id;
            }
        }
    }
}
