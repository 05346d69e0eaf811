// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.Events, Canvas and friends):
// plain state, button clicks, UnityEvent persistent calls and a ScrollRect that scrolls its
// content. Nothing is rendered and nothing is laid out automatically.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        /// <summary>A canvas with no parent is the screen: 1920 x 1080, a world point is a screen point.</summary>
        private void Awake()
        {
            if (transform.parent == null && transform is RectTransform screen)
            {
                // The screen size is fixed here; in Unity a root screen-space canvas takes the
                // size of the actual screen.
                screen.sizeDelta = new Vector2(1920f, 1080f);
                screen.anchoredPosition = new Vector2(960f, 540f);
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas[] canvases = GetComponentsInParent<Canvas>(true);
                return canvases[canvases.Length - 1];
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool ignoreParentGroups { get; set; }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        /// <summary>
        /// This starts true and stays true until Stop, with no clip involved; Unity reports true
        /// only while an animation is actually playing.
        /// </summary>
        public bool isPlaying { get; private set; } = true;

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private List<KeyValuePair<Object, string>> _persistent = new List<KeyValuePair<Object, string>>();
        private List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>Stand-in only: a call saved with the scene, as the editor would store it.</summary>
        public void AddPersistentListener(Object target, string methodName)
        {
            _persistent.Add(new KeyValuePair<Object, string>(target, methodName));
        }

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Key;
        public string GetPersistentMethodName(int index) => _persistent[index].Value;

        public void Invoke()
        {
            foreach (KeyValuePair<Object, string> call in _persistent.ToArray())
            {
                if (call.Key)
                {
                    call.Key.GetType().GetMethod(call.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null)?.Invoke(call.Key, null);
                }
            }
            foreach (UnityAction listener in _listeners.ToArray())
                listener();
        }

        /// <summary>Instantiate copies the persistent calls only, as the engine does.</summary>
        internal UnityEvent CopyPersistent(Func<Object, Object> remap)
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType(), true);
            foreach (KeyValuePair<Object, string> call in _persistent)
                copy._persistent.Add(new KeyValuePair<Object, string>(remap(call.Key), call.Value));
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class Image : Graphic
    {
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // A parent CanvasGroup is not consulted here, unlike Unity, where a parent group whose
            // interactable is false stops the click.
            if (eventData.button == PointerEventData.InputButton.Left && gameObject.activeInHierarchy && enabled && interactable)
                onClick.Invoke();
        }
    }

    /// <summary>Vertical scrolling of a content that hangs from the viewport's top edge.</summary>
    public class ScrollRect : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Vector2 _pointerStart;
        private float _contentStart;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }

        private float ScrollRange => Mathf.Max(0f, content.rect.height - (viewport != null ? viewport : (RectTransform)transform).rect.height);

        public float verticalNormalizedPosition
        {
            get { return ScrollRange > 0f ? 1f - content.anchoredPosition.y / ScrollRange : 1f; }
            set { ScrollTo((1f - value) * ScrollRange); }
        }

        private void ScrollTo(float offset)
        {
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(offset, 0f, ScrollRange));
        }

        public void StopMovement()
        {
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Any pointer button starts and drives a drag here, whereas Unity's ScrollRect drags
            // only with the left button; the content is also hard-clamped to the range, with none
            // of Unity's elasticity or inertia.
            _pointerStart = eventData.position;
            _contentStart = content.anchoredPosition.y;
        }

        public void OnDrag(PointerEventData eventData)
        {
            ScrollTo(_contentStart + eventData.position.y - _pointerStart.y);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }
    }

    public sealed class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class LayoutGroup : Behaviour
    {
    }

    public sealed class ContentSizeFitter : Behaviour
    {
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
