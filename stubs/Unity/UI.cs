// Stand-in for Unity's UI (RectTransform, Canvas, UnityEngine.UI, UnityEngine.EventSystems) and TextMesh Pro: fields only, no layout or drawing.
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;

        // Unity's UI objects carry a RectTransform in place of their Transform; here a plain Transform is swapped for
        // one on first use, keeping its local place, its parent (at the same index) and its children.
        internal static RectTransform Of(GameObject go)
        {
            if (go.transform is RectTransform found) return found;
            Transform old = go.transform;
            var rt = new RectTransform { gameObject = go, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            Transform parent = old.parent;
            if (parent != null)
            {
                int index = parent.children.IndexOf(old);
                rt.SetParent(parent, false);
                parent.children.Remove(rt);
                parent.children[index] = rt;
            }
            foreach (Transform child in old.children.ToArray()) child.SetParent(rt, false);
            go.components[0] = rt;
            old.destroyed = true;
            live.Remove(old);
            return rt;
        }
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;
        public RectTransform rectTransform => RectTransform.Of(gameObject);
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        private float fill = 1f;
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
    }

    public class AspectRatioFitter : Behaviour
    {
        public float aspectRatio = 1f;
    }

    public class Toggle : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour { }

    public class PointerEventData
    {
        /// <summary>
        /// The event system passed in is dropped, where Unity's event data keeps it.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Behaviour
    {
        public RectTransform template;
    }
}
