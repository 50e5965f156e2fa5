// Stand-in for Unity's player loop: not the engine. The runner and the tests drive it: each frame
// calls Awake once on new components, Update on every active one, then OnGUI once per IMGUI event,
// input events first and Repaint last.
using System.Reflection;

namespace UnityEngine
{
    public static class GameLoop
    {
        static readonly List<Component> components = new();
        static readonly HashSet<Component> awake = new();
        internal static void Add(Component component) { lock (components) components.Add(component); }
        static void Call(Component component, string message)
        {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException error) { Console.WriteLine($"[Error  :     Unity] {component.GetType().Name}.{message}: {error.InnerException}"); }
        }
        static Component[] Live() { lock (components) return components.Where(c => c is not Behaviour b || b.isActiveAndEnabled).ToArray(); }
        /// <summary>Where the mouse is; the Repaint of each frame carries it.</summary>
        public static Vector2 Mouse;
        /// <summary>One frame: Awake for new components, Update, then each queued event and a Repaint through OnGUI.</summary>
        public static void Frame(IEnumerable<Event> events = null)
        {
            lock (components) components.RemoveAll(c => c.destroyed);
            foreach (var component in Live()) if (awake.Add(component)) Call(component, "Awake");
            foreach (var component in Live()) Call(component, "Update");
            foreach (var e in (events ?? Enumerable.Empty<Event>()).Append(new Event { type = EventType.Repaint, mousePosition = Mouse }))
            {
                if (e.type == EventType.Repaint) GUI.Drawn.Clear();
                foreach (var component in Live())
                {
                    Event.current = e; GUIUtility.nextControl = 0; GUI.groups.Clear();
                    Call(component, "OnGUI");
                }
            }
        }
    }
}
