// Stand-in for Rewired.InputAction (the input library is not here): an action's id and name.
namespace Rewired
{
    public class InputAction
    {
        internal InputAction(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }
        public string name { get; }
    }
}
