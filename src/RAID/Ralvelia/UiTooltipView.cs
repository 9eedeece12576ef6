/*
 * Shows one reusable tooltip for whichever trigger asks, keyed by an owner object. Show takes
 * ownership, sets the text, rebuilds layout, positions the tooltip and fades it in, while Move and
 * Hide do nothing unless called by the current owner. Positions come from screen points, which are
 * offset from the cursor, projected into the parent rect, and then shifted back inside the
 * parent's bounds. Fades are tweens on the CanvasGroup alpha keyed by that CanvasGroup, so each
 * new fade kills the previous one and starts from the current alpha.
 */
using RAID.Ralvelia.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Один общий объект на Canvas: текст и позиция меняются, новый префаб не нужен.
    /// Подсказка живёт в screen space текущей Canvas и следует за курсором.
    /// Ничего не перехватывает raycast, поэтому игровые клики и наведения не ломаются.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform), typeof(CanvasGroup))]
    public sealed class UiTooltipView : MonoBehaviour
    {
        [Header("Content")]
        [SerializeField] private TMP_Text _label;

        [Header("Position")]
        [SerializeField] private Vector2 _cursorOffset = new Vector2(0f, 24f);

        [Header("Animation")]
        [SerializeField, Min(0f)] private float _fadeInDuration = 0.10f;
        [SerializeField, Min(0f)] private float _fadeOutDuration = 0.07f;

        /// <summary>
        /// Set by the first view to wake; cleared only by that view's OnDestroy.
        /// </summary>
        public static UiTooltipView Instance { get; private set; }

        private RectTransform _rectTransform;
        private RectTransform _parentRect;
        private CanvasGroup _canvasGroup;
        private Canvas _canvas;
        private readonly Vector3[] _parentCorners = new Vector3[4];
        private readonly Vector3[] _tooltipCorners = new Vector3[4];
        /// <summary>
        /// The trigger the tooltip currently belongs to, compared by reference; null after Hide.
        /// </summary>
        private object _owner;

        public bool IsShownFor(object owner)
        {
            // Returns false once Hide has run, even while the fade-out still has alpha above 0.
            return owner != null && _owner == owner && _canvasGroup.alpha > 0f;
        }

        private void Awake()
        {
            // A second view logs an error and disables itself, and Show then refuses because
            // enabled is false.
            if (Instance != null && Instance != this)
            {
                Debug.LogError($"[UI Tooltip] На сцене найдено больше одного {nameof(UiTooltipView)}.", this);
                enabled = false;
                return;
            }

            Instance = this;

            _rectTransform = (RectTransform)transform;
            _parentRect = transform.parent as RectTransform;
            _canvasGroup = GetComponent<CanvasGroup>();
            // Uses the root canvas because its render mode decides which camera Move passes to the
            // projection.
            _canvas = GetComponentInParent<Canvas>()?.rootCanvas;

            if (_label == null)
                _label = GetComponentInChildren<TMP_Text>(true);

            // The tooltip never takes input: it is not interactable, does not block raycasts, and
            // starts invisible.
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.alpha = 0f;

            // Защита на случай, если Graphic-ы подсказки позже скопировали из кнопки.
            Graphic[] graphics = GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
                graphics[i].raycastTarget = false;

            if (_label == null)
                Debug.LogError("[UI Tooltip] Не назначен TMP-текст тултипа.", this);

            if (_parentRect == null || _canvas == null)
                Debug.LogError($"[UI Tooltip] {nameof(UiTooltipView)} должен находиться внутри Canvas.", this);
        }

        private void OnDestroy()
        {
            // Stops any running fade so no tween keeps writing to this CanvasGroup after
            // destruction.
            DOTween.Kill(_canvasGroup);

            if (Instance == this)
                Instance = null;
        }

        public void Show(object owner, string text, Vector2 screenPosition)
        {
            if (!enabled || owner == null || string.IsNullOrWhiteSpace(text) || _label == null || _parentRect == null || _canvasGroup == null)
                return;

            _owner = owner;
            _label.text = text;

            // Наивысший порядок сиблинга: тонкая карточка не должна оказаться под
            // фоновой панелью из-за иерархии генерируемого интерфейса.
            _rectTransform.SetAsLastSibling();
            // Forces canvas and layout updates so the rect already has the size of the new text
            // when Move clamps it to the parent.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);

            Move(owner, screenPosition);

            // Starting from the current alpha lets a fade-in that interrupts a fade-out continue
            // smoothly instead of jumping to 0.
            float startAlpha = _canvasGroup.alpha;
            DOTween.Kill(_canvasGroup);
            DOTween.To(
                t => _canvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, t),
                _fadeInDuration,
                Ease.OutCubic,
                _canvasGroup
            );
        }

        public void Move(object owner, Vector2 screenPosition)
        {
            if (_owner != owner || _rectTransform == null || _parentRect == null)
                return;

            // Screen-space overlay canvases need a null camera for the projection; other modes use
            // the canvas's world camera.
            Camera eventCamera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera
                : null;

            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(
                    _parentRect,
                    screenPosition + _cursorOffset,
                    eventCamera,
                    out Vector3 world))
            {
                // If the point cannot be projected onto the parent's plane, the tooltip keeps its
                // last position.
                return;
            }

            _rectTransform.position = world;
            KeepInsideParent();
        }

        public void Hide(object owner)
        {
            if (_owner != owner || _canvasGroup == null)
                return;

            // Clearing the owner first makes later Move calls from this trigger do nothing during
            // the fade-out.
            _owner = null;

            float startAlpha = _canvasGroup.alpha;
            DOTween.Kill(_canvasGroup);
            DOTween.To(
                t => _canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t),
                _fadeOutDuration,
                Ease.OutCubic,
                _canvasGroup
            );
        }

        /// <summary>
        /// Показывает текст целиком. Если курсор у края родительского окна, подсказка
        /// уходит обратно внутрь, но не уменьшает шрифт и не обрезает текст.
        /// </summary>
        private void KeepInsideParent()
        {
            Canvas.ForceUpdateCanvases();

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // holds the minimum and index 2 the maximum on each axis.
            _parentRect.GetWorldCorners(_parentCorners);
            _rectTransform.GetWorldCorners(_tooltipCorners);

            Vector3 delta = Vector3.zero;

            // Example: a tooltip left edge at x = -10 with the parent's left at 0 gives delta.x =
            // 10, moving it right by 10. If the tooltip is wider than the parent, the left check
            // wins and only its left edge is aligned.
            if (_tooltipCorners[0].x < _parentCorners[0].x)
                delta.x = _parentCorners[0].x - _tooltipCorners[0].x;
            else if (_tooltipCorners[2].x > _parentCorners[2].x)
                delta.x = _parentCorners[2].x - _tooltipCorners[2].x;

            // The same rule applies vertically, with bottom overflow taking priority over top.
            if (_tooltipCorners[0].y < _parentCorners[0].y)
                delta.y = _parentCorners[0].y - _tooltipCorners[0].y;
            else if (_tooltipCorners[2].y > _parentCorners[2].y)
                delta.y = _parentCorners[2].y - _tooltipCorners[2].y;

            _rectTransform.position += delta;
        }
    }
}
