// Stand-in for UnityEngine.Events' UnityAction<T0> and UnityEvent<T0> (Unity engine): events that call their listeners in order (the interact triggers' onInteract).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only listeners added by AddListener exist here; unlike Unity's UnityEvent, there are no
    /// persistent (inspector-set) listeners.
    /// </summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}
