// Stand-in for the Unity engine's event system (UnityEngine.EventSystems): pointer data, the drag
// and click handler interfaces, and PointerInput, a stand-in-only dispatcher that delivers a press,
// a drag and a release the way the engine's event system does.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public RaycastResult pointerPressRaycast { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public int pointerId { get; set; } = -1;
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        /// <summary>
        /// Always null here; in Unity this returns the event camera of the press raycast's module.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IInitializePotentialDragHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    /// <summary>Stand-in only: the host's left mouse button over a given object.</summary>
    public static class PointerInput
    {
        public static PointerEventData Press(GameObject target, Vector2 position)
        {
            var data = new PointerEventData
            {
                pointerPressRaycast = new RaycastResult { gameObject = target },
                position = position,
                eligibleForClick = true,
                pointerPress = HandlerUp<IPointerClickHandler>(target),
                pointerDrag = HandlerUp<IDragHandler>(target)
            };
            Execute<IInitializePotentialDragHandler>(data.pointerDrag, handler => handler.OnInitializePotentialDrag(data));
            return data;
        }

        /// <summary>The first move begins the drag where the press was, then drags to the new position.</summary>
        public static void Move(PointerEventData data, Vector2 position)
        {
            // The drag begins on the first move of any length, whereas Unity's input module by
            // default waits until the pointer passes a drag threshold.
            if (data.pointerDrag != null && !data.dragging)
            {
                Execute<IBeginDragHandler>(data.pointerDrag, handler => handler.OnBeginDrag(data));
                data.dragging = true;
            }
            data.position = position;
            if (data.pointerDrag == null)
                return;
            if (data.pointerPress != data.pointerDrag)
            {
                data.eligibleForClick = false;
                data.pointerPress = null;
            }
            Execute<IDragHandler>(data.pointerDrag, handler => handler.OnDrag(data));
        }

        public static void Release(PointerEventData data)
        {
            // Clicks whatever was pressed, wherever the pointer is released; Unity's input module
            // clicks only when the release lands over the pressed object.
            if (data.eligibleForClick)
                Execute<IPointerClickHandler>(data.pointerPress, handler => handler.OnPointerClick(data));
            if (data.dragging)
                Execute<IEndDragHandler>(data.pointerDrag, handler => handler.OnEndDrag(data));
            data.dragging = false;
        }

        public static void Click(GameObject target)
        {
            Release(Press(target, Vector2.zero));
        }

        private static GameObject HandlerUp<T>(GameObject target)
        {
            for (Transform node = target.transform; node != null; node = node.parent)
            {
                if (Handlers<T>(node.gameObject).Any())
                    return node.gameObject;
            }
            return null;
        }

        private static T[] Handlers<T>(GameObject target)
        {
            return target.Live<T>().Where(handler => !(handler is Behaviour behaviour) || behaviour._live).ToArray();
        }

        private static void Execute<T>(GameObject target, Action<T> call)
        {
            if (target == null || !target.activeInHierarchy)
                return;
            foreach (T handler in Handlers<T>(target))
                call(handler);
        }
    }
}
