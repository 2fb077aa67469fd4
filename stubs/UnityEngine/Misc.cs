// Stand-ins for the UI pieces src touches: the EventSystem pointer query (no game UI exists here), the UnityEngine.UI
// namespace and TextMeshPro's TMP_Text.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem _current;

        // One instance, created on first use on its own GameObject.
        public static EventSystem current
        {
            get
            {
                if (_current == null) _current = new GameObject("EventSystem").AddComponent<EventSystem>();
                return _current;
            }
            set { _current = value; }
        }

        // No game UI lies under the pointer in this stand-in. Harmony postfixes this method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    // src only has `using UnityEngine.UI;`, so the namespace must exist; this base of TMP_Text is its one type.
    public class Graphic : MonoBehaviour
    {
    }
}

namespace TMPro
{
    // A text component: the game stand-in subclasses it or adds it to a GameObject.
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
    }
}
