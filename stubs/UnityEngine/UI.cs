// Stand-in for Unity's UGUI (UnityEngine.UI), event system (UnityEngine.EventSystems) and UnityEvents: state plus pointer delivery.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        /// <summary>
        /// Always 0 in this stub. Unity counts the listeners saved on the event in the Inspector,
        /// so code that loops over persistent calls finds none here.
        /// </summary>
        public int GetPersistentEventCount() => 0;
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (UnityAction a in m_calls.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in m_calls.ToArray()) a(arg0); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> m_calls = new();
        public void AddListener(UnityAction<T0, T1> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> a in m_calls.ToArray()) a(arg0, arg1); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new();
        public static EventSystem current
        {
            get { s_systems.RemoveAll(s => s == null); return s_systems.Count > 0 ? s_systems[0] : null; }
            set { if (value == null) return; s_systems.Remove(value); s_systems.Insert(0, value); }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public bool alreadySelecting { get; private set; }
        protected override void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected override void OnDisable() => s_systems.Remove(this);
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made while a selection change is running returns silently here. Unity
            // also refuses that call, but it logs an error first.
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.deselectHandler);
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }
        /// <summary>
        /// Always false in this stub, whatever lies under the pointer. Unity answers from the
        /// current input module's last raycast.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool IsPointerOverGameObject(int pointerId) => false;
    }

    public class AbstractEventData
    {
        public bool used { get; private set; }
        public virtual void Reset() => used = false;
        public virtual void Use() => used = true;
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_system;
        public BaseEventData(EventSystem eventSystem) { m_system = eventSystem; }
        public GameObject selectedObject { get => m_system?.currentSelectedGameObject; set => m_system?.SetSelectedGameObject(value, this); }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance, index;
        public int depth, sortingLayer, sortingOrder;
        public Vector3 worldPosition, worldNormal;
        public Vector2 screenPosition;
        public bool isValid => gameObject != null;
        public void Clear() => this = default;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered { get; set; } = new();
        /// <summary>
        /// Both cameras are fixed to null here. Unity takes them from the camera of the raycaster
        /// that produced the enter or press hit.
        /// </summary>
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        /// <summary>
        /// Event data of the wrong type reaches the handler as null in this stub. Unity's
        /// ExecuteEvents instead throws an ArgumentException when the data is not a
        /// PointerEventData.
        /// </summary>
        static T Pointer<T>(BaseEventData d) where T : class => d as T;
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(Pointer<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(Pointer<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(Pointer<PointerEventData>(d));
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(Pointer<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(Pointer<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(Pointer<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(Pointer<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(Pointer<PointerEventData>(d));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop(Pointer<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(Pointer<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        // Unity only hands events to enabled behaviours on active objects.
        static IEnumerable<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
            => go == null || !go.activeInHierarchy ? Enumerable.Empty<T>()
                : go.GetComponents<Component>().Where(c => c is T && (c is not Behaviour b || b.isActiveAndEnabled)).Cast<T>();

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Any();
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            T[] handlers = Handlers<T>(target).ToArray();
            foreach (T h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { EngineLoop.Report(e); }
            }
            return handlers.Length > 0;
        }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }

    // Host-side pointer (not Unity API): delivers a click or a drop the way the EventSystem does after its raycast picked `target`.
    public static class StandInPointer
    {
        // Like GraphicRaycaster for overlay canvases: the topmost raycast-target Graphic under the point whose
        // object and parents pass every ICanvasRaycastFilter and CanvasGroup.blocksRaycasts.
        public static GameObject RaycastAt(Vector2 screenPoint)
        {
            GameObject top = null;
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID).Where(c => c.isRootCanvas && c.isActiveAndEnabled).OrderBy(c => c.sortingOrder))
                foreach (UnityEngine.UI.Graphic g in canvas.GetComponentsInChildren<UnityEngine.UI.Graphic>())
                    if (g.isActiveAndEnabled && g.raycastTarget && Hits(g, screenPoint)) top = g.gameObject;
            return top;
        }
        static bool Hits(UnityEngine.UI.Graphic g, Vector2 point)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, point, null, out Vector2 local);
            if (!g.rectTransform.rect.Contains(local)) return false;
            for (Transform t = g.transform; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is CanvasGroup cg && cg.enabled && !cg.blocksRaycasts) return false;
                    if (c is ICanvasRaycastFilter f && (c is not Behaviour b || b.isActiveAndEnabled) && !f.IsRaycastLocationValid(point, null)) return false;
                }
            return true;
        }
        public static PointerEventData ClickAt(Vector2 screenPoint, PointerEventData.InputButton button)
        {
            GameObject target = RaycastAt(screenPoint);
            return target == null ? null : Click(target, button, screenPoint);
        }
        public static PointerEventData DropAt(Vector2 screenPoint, GameObject dragged = null)
        {
            GameObject target = RaycastAt(screenPoint);
            return target == null ? null : Drop(target, dragged, screenPoint);
        }

        static PointerEventData Data(GameObject target, PointerEventData.InputButton button, Vector2? screenPoint)
        {
            Vector3 at = screenPoint ?? (Vector2)target.transform.position;
            var hit = new RaycastResult { gameObject = target, worldPosition = at, screenPosition = at };
            return new PointerEventData(EventSystem.current)
            {
                button = button, position = at, pressPosition = at, clickCount = 1, clickTime = Time.unscaledTime, eligibleForClick = true,
                pointerCurrentRaycast = hit, pointerPressRaycast = hit, pointerEnter = target, rawPointerPress = target,
            };
        }
        public static PointerEventData Click(GameObject target, PointerEventData.InputButton button, Vector2? screenPoint = null)
        {
            PointerEventData data = Data(target, button, screenPoint);
            data.pointerPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerClick = data.pointerPress;
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
            return data;
        }
        public static PointerEventData Drop(GameObject target, GameObject dragged = null, Vector2? screenPoint = null)
        {
            PointerEventData data = Data(target, PointerEventData.InputButton.Left, screenPoint);
            data.pointerDrag = dragged;
            data.dragging = dragged != null;
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.dropHandler);
            return data;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_defaultMaterial;
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return s_defaultMaterial;
            }
        }
        Material m_material;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get => m_material != null ? m_material : defaultGraphicMaterial; set => m_material = value; }
        /// <summary>
        /// Gives null here when nothing overrides it. Unity's Graphic falls back to a white
        /// texture, and Image and RawImage fall back to the material's texture or that white
        /// texture. Their overrides below therefore also give null when no sprite or texture is
        /// set.
        /// </summary>
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        public void SetMaterialDirty() { }
        /// <summary>
        /// Image does not override this here, so it never resizes the rect to its sprite as Unity's
        /// Image does.
        /// </summary>
        public void SetNativeSize() { }
        /// <summary>
        /// Sets the alpha of color at once and ignores duration. Unity tweens the CanvasRenderer's
        /// color over the duration and leaves color untouched.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, alpha);
        /// <summary>
        /// Replaces the whole color at once and ignores useAlpha. Unity tweens the renderer color
        /// and keeps the current alpha when useAlpha is false.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_override != null ? m_override : sprite; set => m_override = value; }
        Sprite m_override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_fill; set => m_fill = Mathf.Clamp01(value); }
        float m_fill = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>
        /// Only stored here, because this stub's Image is not an ICanvasRaycastFilter. Unity's
        /// Image uses this threshold to reject hits on transparent sprite pixels.
        /// </summary>
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }

    /// <summary>
    /// Clips nothing and is not an ICanvasRaycastFilter here. Unity's RectMask2D clips its children
    /// and rejects raycasts outside its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public struct Navigation : IEquatable<Navigation>
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
        public bool Equals(Navigation o) => mode == o.mode && selectOnUp == o.selectOnUp && selectOnDown == o.selectOnDown && selectOnLeft == o.selectOnLeft && selectOnRight == o.selectOnRight;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new(0.96f, 0.96f, 0.96f), pressedColor = new(0.78f, 0.78f, 0.78f),
            selectedColor = new(0.96f, 0.96f, 0.96f), disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// transition and colors are only stored; no tint or sprite swap is ever applied in this
        /// stub.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        /// <summary>
        /// Empty here. In Unity, pointer down on an interactable Selectable whose navigation is not
        /// None selects it through the current EventSystem and updates its visual state.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        float m_value;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// Not clamped here; Unity clamps size to the range 0 to 1.
        /// </summary>
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new();
        public float value { get => m_value; set => Set(value, true); }
        public void SetValueWithoutNotify(float v) => Set(v, false);
        void Set(float v, bool notify)
        {
            v = Mathf.Clamp01(v);
            if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (m_value == v) return;
            m_value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        Scrollbar m_vertical, m_horizontal;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// velocity, inertia, elasticity and decelerationRate are only stored. Content never moves
        /// on its own or springs back here, while Unity's ScrollRect does both in LateUpdate.
        /// </summary>
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();
        public Scrollbar verticalScrollbar
        {
            get => m_vertical;
            set { m_vertical?.onValueChanged.RemoveListener(SetVertical); m_vertical = value; m_vertical?.onValueChanged.AddListener(SetVertical); }
        }
        public Scrollbar horizontalScrollbar
        {
            get => m_horizontal;
            set { m_horizontal?.onValueChanged.RemoveListener(SetHorizontal); m_horizontal = value; m_horizontal?.onValueChanged.AddListener(SetHorizontal); }
        }
        void SetVertical(float v) => verticalNormalizedPosition = v;
        void SetHorizontal(float v) => horizontalNormalizedPosition = v;
        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // 0 = content scrolled to its bottom/left end, 1 = top/right, as in Unity.
        float Normalized(int axis)
        {
            if (content == null) return 0f;
            Rect view = View.rect, c = content.rect;
            float hidden = c.size[axis] - view.size[axis];
            float contentMin = View.InverseTransformPoint(content.TransformPoint(c.min))[axis];
            if (Math.Abs(hidden) < 1e-4f) return contentMin > view.min[axis] ? 1f : 0f;
            return (view.min[axis] - contentMin) / hidden;
        }
        void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            Rect view = View.rect, c = content.rect;
            float hidden = c.size[axis] - view.size[axis];
            float contentMin = View.InverseTransformPoint(content.TransformPoint(c.min))[axis];
            float delta = view.min[axis] - value * hidden - contentMin;
            if (Math.Abs(delta) < 1e-4f) return;
            Vector3 p = content.localPosition; p[axis] += delta; content.localPosition = p;
            (axis == 0 ? m_horizontal : m_vertical)?.SetValueWithoutNotify(value);
            // Fires right away inside the setter here. Unity raises onValueChanged from LateUpdate
            // once it sees that the content has moved.
            onValueChanged.Invoke(normalizedPosition);
        }
        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(1, value); }
        public float horizontalNormalizedPosition { get => Normalized(0); set => SetNormalized(0, value); }
        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
        public void StopMovement() => velocity = Vector2.zero;
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            float hidden = content.rect.height - View.rect.height;
            // Only the vertical axis scrolls here, and Elastic is clamped just like Clamped. Unity
            // also scrolls horizontal content and lets Elastic content overshoot before it springs
            // back.
            if (vertical && hidden > 0)
            {
                float v = verticalNormalizedPosition + data.scrollDelta.y * scrollSensitivity / hidden;
                verticalNormalizedPosition = movementType == MovementType.Unrestricted ? v : Mathf.Clamp01(v);
            }
        }
    }
}
