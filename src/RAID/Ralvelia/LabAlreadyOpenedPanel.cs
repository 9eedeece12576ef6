/*
 * Shows a notice panel that slides in from an offset below its rest position while fading in, and
 * can add a cancel button that invokes a callback from the caller. Awake finds the RectTransform,
 * CanvasGroup and Label, caches the rest position and default layout, then hides and deactivates
 * the object. Show reactivates it and tweens it in, or snaps it fully visible if it is already
 * shown. Hide reverses the motion from wherever the panel currently is and ends in
 * ForceHideImmediate, which resets the text, callback, cancel layout and raycasts. Tweens are
 * started under _tweenTarget or _root, so KillTween can stop a running animation before a new one
 * starts.
 */
using System;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Панель-уведомление с необязательной кнопкой отмены.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabAlreadyOpenedPanel : MonoBehaviour
    {
        /// <summary>
        /// Added to the cached rest position to get the hidden position; the default (0, -28) puts
        /// the hidden panel 28 units below rest.
        /// </summary>
        [Header("Animation")]
        [SerializeField] private Vector2 _hiddenOffset = new Vector2(0f, -28f);
        [SerializeField] private float _showDuration = 0.35f;
        [SerializeField] private float _hideDuration = 0.25f;
        [SerializeField] private Ease _showEase = Ease.OutCubic;
        [SerializeField] private Ease _hideEase = Ease.InOutSine;

        /// <summary>
        /// The cancel button is 28 high and sits 6 above the panel's bottom edge, so its top is 34
        /// up; the label is lifted 38, leaving 4 units clear.
        /// </summary>
        private const float CancelButtonHeight = 28f;
        private const float CancelButtonGap = 6f;
        /// <summary>
        /// Extra panel height used while the cancel button is shown; ApplyCancelLayout also applies
        /// an 84-unit floor.
        /// </summary>
        private const float ExtraHeightWithCancel = 36f;

        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _label;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private Text _cancelLabel;

        /// <summary>
        /// Captured once by CacheRestPosition and CacheDefaultLayout. The _restCached and
        /// _layoutCached flags make later calls do nothing, so animations and the cancel layout
        /// never overwrite the stored originals.
        /// </summary>
        private Vector2 _restPosition;
        private Vector2 _defaultSize;
        private Vector2 _defaultLabelOffsetMin;
        private Vector2 _defaultLabelOffsetMax;
        private bool _restCached;
        private bool _layoutCached;
        private bool _isShown;
        private bool _cancelShown;
        /// <summary>
        /// Key under which tweens are started and killed; falls back to this component when no
        /// RectTransform is found.
        /// </summary>
        private object _tweenTarget;
        private Action _onCancel;
        /// <summary>
        /// Last text shown, compared ordinally so the label is only rewritten when the text changes
        /// or the panel reappears.
        /// </summary>
        private string _lastMessage;

        public bool IsShown => _isShown;

        private void Awake()
        {
            if (_root == null)
                _root = GetComponent<RectTransform>();
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_label == null)
            {
                var labelTransform = transform.Find("Label");
                if (labelTransform != null)
                    _label = labelTransform.GetComponent<Text>();
            }

            // Caching happens before ForceHideImmediate moves the panel to the hidden offset and
            // removes the cancel layout; in the other order the hidden position would be cached as
            // the rest position.
            CacheRestPosition();
            CacheDefaultLayout();
            _tweenTarget = _root != null ? _root : this;
            // Starts hidden: alpha 0, no raycasts, object deactivated.
            ForceHideImmediate();
        }

        /// <summary>
        /// Detaches the click handler that EnsureCancelButton added and stops any tween still
        /// driving this panel.
        /// </summary>
        private void OnDestroy()
        {
            if (_cancelButton != null)
                _cancelButton.onClick.RemoveListener(OnCancelClicked);
            KillTween();
        }

        public void Show(string message)
        {
            Show(message, false, null);
        }

        /// <summary>
        /// Same call as Show(message): no cancel button and no callback.
        /// </summary>
        public void ShowWaitingNoCancel(string message)
        {
            Show(message, false, null);
        }

        /// <summary>
        /// Null or blank text falls back to a default line. A second call while the panel is shown
        /// does not replay the slide; it updates the text and cancel state, kills any tween and
        /// snaps to rest at full alpha. The panel takes raycasts only while the cancel button is
        /// shown.
        /// </summary>
        public void Show(string message, bool showCancel, Action onCancel)
        {
            if (_root == null)
                _root = GetComponent<RectTransform>();

            if (_root == null)
                return;

            // ForceHideImmediate deactivates the object, so it must be active again before layout
            // and tweens are applied.
            EnsureActiveInHierarchy();
            CacheRestPosition();
            CacheDefaultLayout();

            string line = string.IsNullOrWhiteSpace(message) ? "Результат уже открыт" : message;
            bool messageChanged = !string.Equals(_lastMessage, line, StringComparison.Ordinal);
            // Cancel state is rebuilt only when the button's visibility flips, or when a different
            // callback is passed while the button stays visible; passing the same callback again
            // leaves the button and layout untouched.
            bool configChanged = showCancel != _cancelShown
                || (showCancel && _onCancel != onCancel);
            _lastMessage = line;

            // The write is skipped for identical text while shown; it still happens when the panel
            // was hidden, because ForceHideImmediate cleared the label.
            if (_label != null && (messageChanged || !_isShown))
                _label.text = line;

            // A callback supplied with showCancel false is dropped, so OnCancelClicked cannot fire
            // it.
            _onCancel = showCancel ? onCancel : null;

            if (!_isShown || configChanged)
                SetCancelVisible(showCancel);

            // Already visible, possibly mid fade-in: the tween is cut short and the final state is
            // shown immediately.
            if (_isShown)
            {
                KillTween();
                SetPos(_restPosition);
                SetAlpha(1f);
                ApplyRaycastState(showCancel);
                return;
            }

            _isShown = true;
            KillTween();
            _tweenTarget = _root;

            Vector2 shown = _restPosition;
            Vector2 hidden = _restPosition + _hiddenOffset;
            // Durations below 0.05 s are raised to 0.05, so a zero or negative inspector value
            // still gives a short animation.
            float show = Mathf.Max(0.05f, _showDuration);

            // Placing the panel at the hidden offset with alpha 0 before the tween starts avoids a
            // frame drawn at the rest position.
            SetPos(hidden);
            SetAlpha(0f);
            ApplyRaycastState(showCancel);

            // Position is lerped unclamped, so any eased t outside 0..1 carries the panel past an
            // endpoint; alpha follows t directly.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(hidden, shown, t));
                SetAlpha(t);
            }, show, _showEase, _tweenTarget);
        }

        /// <summary>
        /// Animates from the current position and alpha rather than from rest, so hiding during a
        /// fade-in continues smoothly: at alpha 0.5 it fades from 0.5 to 0.
        /// </summary>
        public void Hide()
        {
            // Nothing visible to animate (not shown and alpha at or below 0.01), so everything is
            // reset at once.
            if (!_isShown && (_canvasGroup == null || _canvasGroup.alpha <= 0.01f))
            {
                ForceHideImmediate();
                return;
            }

            if (_root == null)
                return;

            CacheRestPosition();
            KillTween();
            _tweenTarget = _root;
            // State is cleared before the tween starts, so a Show during the fade-out takes the
            // full slide-in path and a late cancel click finds no callback.
            _isShown = false;
            _onCancel = null;
            _lastMessage = null;
            SetCancelVisible(false);
            ApplyRaycastState(false);

            Vector2 shown = _root.anchoredPosition;
            Vector2 hidden = _restPosition + _hiddenOffset;
            float hide = Mathf.Max(0.05f, _hideDuration);
            float startAlpha = _canvasGroup != null ? _canvasGroup.alpha : 1f;

            // On completion ForceHideImmediate clears the label and deactivates the object once
            // the panel has reached the hidden offset.
            DOTween.To(t =>
            {
                SetPos(Vector2.LerpUnclamped(shown, hidden, t));
                SetAlpha(Mathf.Lerp(startAlpha, 0f, t));
            }, hide, _hideEase, _tweenTarget).OnComplete(ForceHideImmediate);
        }

        /// <summary>
        /// Used by Awake, by Hide's early branch and by Hide's completion; each step checks its
        /// references or just assigns values, so repeated calls end in the same state.
        /// </summary>
        public void ForceHideImmediate()
        {
            KillTween();
            _isShown = false;
            _onCancel = null;
            _lastMessage = null;

            ClearLabel();
            SetCancelVisible(false);
            RestoreDefaultLayout();

            // Without a cached rest position there is no hidden position to move to, so only alpha
            // and raycasts are reset.
            if (_restCached)
                SetPos(_restPosition + _hiddenOffset);

            SetAlpha(0f);
            ApplyRaycastState(false);

            // Скрытая панель выключается целиком, чтобы не перехватывать ввод.
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }
        /// <summary>
        /// Records the flag, creates or finds the button when showing, toggles it, then either
        /// enlarges the panel to make room for it or restores the cached size.
        /// </summary>
        private void SetCancelVisible(bool visible)
        {
            _cancelShown = visible;
            if (visible)
                EnsureCancelButton();
            else
                ResolveCancelButtonRef();

            if (_cancelButton != null)
            {
                _cancelButton.interactable = visible;
                _cancelButton.gameObject.SetActive(visible);
            }

            // Also deactivates children named CancelButton under this object and under _root,
            // whether or not _cancelButton refers to them.
            HideOrphanCancelButtons(visible);

            if (visible)
                ApplyCancelLayout();
            else
                RestoreDefaultLayout();
        }

        private void HideOrphanCancelButtons(bool keepVisible)
        {
            if (keepVisible)
                return;

            Transform onPanel = transform.Find("CancelButton");
            if (onPanel != null)
                onPanel.gameObject.SetActive(false);

            if (_root != null && _root.transform != transform)
            {
                Transform onRoot = _root.transform.Find("CancelButton");
                if (onRoot != null)
                    onRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Fills _cancelButton from a child named CancelButton on this object, then on _root, and
        /// picks up that child's Label text; an existing reference is kept.
        /// </summary>
        private void ResolveCancelButtonRef()
        {
            if (_cancelButton != null)
                return;

            Transform existing = transform.Find("CancelButton");
            if (existing == null && _root != null)
                existing = _root.transform.Find("CancelButton");
            if (existing == null)
                return;

            _cancelButton = existing.GetComponent<Button>();
            if (_cancelLabel == null)
            {
                Transform labelTr = existing.Find("Label");
                if (labelTr != null)
                    _cancelLabel = labelTr.GetComponent<Text>();
            }
        }

        /// <summary>Только кнопка на самой панели — не парсим дочерние панели.</summary>
        private void EnsureCancelButton()
        {
            ResolveCancelButtonRef();
            if (_cancelButton != null)
            {
                // Removing before adding keeps a single OnCancelClicked listener even though Show
                // can reach this many times.
                _cancelButton.onClick.RemoveListener(OnCancelClicked);
                _cancelButton.onClick.AddListener(OnCancelClicked);
                return;
            }

            // No button was found in either place, so one is built under _root.
            BuildCancelButton();
            if (_cancelButton != null)
            {
                _cancelButton.onClick.RemoveListener(OnCancelClicked);
                _cancelButton.onClick.AddListener(OnCancelClicked);
            }
        }

        /// <summary>
        /// Creates a 120x28 button anchored to the bottom centre of _root with its pivot on its own
        /// bottom edge, so an anchoredPosition.y of 6 puts it 6 units above the panel's bottom.
        /// </summary>
        private void BuildCancelButton()
        {
            if (_root == null)
                return;

            var go = new GameObject("CancelButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = 5;
            go.transform.SetParent(_root, false);

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, CancelButtonGap);
            rect.sizeDelta = new Vector2(120f, CancelButtonHeight);

            var image = go.GetComponent<Image>();
            image.color = new Color(0.22f, 0.12f, 0.12f, 0.96f);
            image.raycastTarget = true;

            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = Color.white;
            // Tint multipliers above 1 brighten the dark base image on hover.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.5f);
            button.colors = colors;

            _cancelButton = button;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.layer = 5;
            labelGo.transform.SetParent(go.transform, false);

            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(4f, 2f);
            labelRect.offsetMax = new Vector2(-4f, -2f);

            _cancelLabel = labelGo.GetComponent<Text>();
            _cancelLabel.text = "Отмена";
            // The label does not take raycasts, so clicks land on the button's image.
            _cancelLabel.raycastTarget = false;
            UiFont.Apply(_cancelLabel, 16, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Color(1f, 0.78f, 0.78f, 1f));
        }

        /// <summary>
        /// Ignores clicks while the button is inactive in the hierarchy or no callback is set, as
        /// is the case after Hide.
        /// </summary>
        private void OnCancelClicked()
        {
            if (_cancelButton == null || !_cancelButton.gameObject.activeInHierarchy)
                return;
            if (_onCancel == null)
                return;
            _onCancel();
        }

        private void CacheRestPosition()
        {
            if (_root == null)
                return;

            if (!_restCached)
            {
                _restPosition = _root.anchoredPosition;
                _restCached = true;
            }
        }

        /// <summary>
        /// Stores the panel size and the label's offsets the first time _root is available;
        /// ApplyCancelLayout and RestoreDefaultLayout rely on these values and do nothing until
        /// they exist.
        /// </summary>
        private void CacheDefaultLayout()
        {
            if (_layoutCached || _root == null)
                return;

            _defaultSize = _root.sizeDelta;
            if (_label != null)
            {
                RectTransform lr = _label.rectTransform;
                _defaultLabelOffsetMin = lr.offsetMin;
                _defaultLabelOffsetMax = lr.offsetMax;
            }
            _layoutCached = true;
        }

        private void ApplyCancelLayout()
        {
            if (!_layoutCached || _root == null)
                return;

            // Height grows by 36 with a floor of 84: a default of 60 gives 96, a default of 40
            // gives 84. Width is unchanged.
            _root.sizeDelta = new Vector2(
                _defaultSize.x,
                Mathf.Max(_defaultSize.y + ExtraHeightWithCancel, 84f));

            if (_label != null)
            {
                RectTransform lr = _label.rectTransform;
                // Raising the label's bottom offset to 38 keeps the text clear of the 28-high
                // button placed 6 above the bottom.
                lr.offsetMin = new Vector2(_defaultLabelOffsetMin.x, CancelButtonHeight + CancelButtonGap + 4f);
                lr.offsetMax = _defaultLabelOffsetMax;
            }
        }

        private void RestoreDefaultLayout()
        {
            if (!_layoutCached || _root == null)
                return;

            _root.sizeDelta = _defaultSize;
            if (_label != null)
            {
                RectTransform lr = _label.rectTransform;
                lr.offsetMin = _defaultLabelOffsetMin;
                lr.offsetMax = _defaultLabelOffsetMax;
            }
        }

        /// <summary>
        /// Activates only this object, undoing the SetActive(false) from ForceHideImmediate.
        /// </summary>
        private void EnsureActiveInHierarchy()
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        private void SetPos(Vector2 pos)
        {
            if (_root != null)
                _root.anchoredPosition = pos;
        }

        private void SetAlpha(float a)
        {
            if (_canvasGroup != null)
                _canvasGroup.alpha = a;
        }

        /// <summary>
        /// Sets raycast blocking and interaction together. Show passes true only when the cancel
        /// button is visible, so a plain notice lets clicks pass through.
        /// </summary>
        private void ApplyRaycastState(bool interactive)
        {
            if (_canvasGroup == null)
                return;
            _canvasGroup.blocksRaycasts = interactive;
            _canvasGroup.interactable = interactive;
        }

        /// <summary>
        /// Kills tweens under both keys, because _tweenTarget may be this component from Awake
        /// while Show and Hide start their tweens on _root.
        /// </summary>
        private void KillTween()
        {
            if (_tweenTarget != null)
                DOTween.Kill(_tweenTarget, false);

            if (_root != null)
                DOTween.Kill(_root, false);
        }

        private void ClearLabel()
        {
            if (_label != null)
                _label.text = string.Empty;
        }
    }
}
