/*
 * Handles pointer events on one UI element and drives the shared tooltip view. It passes itself as
 * owner, so the view hides or moves a tooltip only for the trigger that showed it. Entering starts
 * a delay coroutine, while exit, press and disable all cancel it and hide the tooltip. The view is
 * found lazily and cached after the first success.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Хост подсказки: при наведении указателя показывает свой текст
    /// через общий UiTooltipView и скрывает его при уходе или нажатии.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler, IPointerDownHandler
    {
        /// <summary>
        /// Text that is empty or only whitespace shows nothing.
        /// </summary>
        [SerializeField, TextArea(1, 4)] private string _text;
        /// <summary>
        /// The delay is waited in realtime, so a paused timeScale does not hold the tooltip back.
        /// </summary>
        [SerializeField, Min(0f)] private float _showDelay = 0.20f;
        [SerializeField] private UiTooltipView _tooltipView;

        private Coroutine _showRoutine;
        private Vector2 _pointerPosition;
        private bool _isHovered;
        /// <summary>
        /// Limits the missing-view warning to once per trigger.
        /// </summary>
        private bool _missingViewWarningShown;

        public string Text
        {
            get => _text;
            set => _text = value;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            _pointerPosition = eventData.position;

            ResolveView();
            // Stops any earlier pending show so re-entering does not start a second delay.
            CancelPendingShow();

            if (_showDelay <= 0f)
            {
                ShowNow();
                return;
            }

            _showRoutine = StartCoroutine(ShowAfterDelay());
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            _pointerPosition = eventData.position;

            // Moves the tooltip only while this trigger owns it and it is visible.
            if (_tooltipView != null && _tooltipView.IsShownFor(this))
                _tooltipView.Move(this, _pointerPosition);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            CancelPendingShow();
            _tooltipView?.Hide(this);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // После нажатия подсказка не должна живо следовать за курсором.
            _isHovered = false;
            CancelPendingShow();
            _tooltipView?.Hide(this);
        }

        private void OnDisable()
        {
            _isHovered = false;
            CancelPendingShow();
            _tooltipView?.Hide(this);
        }

        private IEnumerator ShowAfterDelay()
        {
            yield return new WaitForSecondsRealtime(_showDelay);
            _showRoutine = null;
            // Shows only if the pointer is still over the element when the delay ends.
            if (_isHovered)
                ShowNow();
        }

        private void ShowNow()
        {
            if (!_isHovered || string.IsNullOrWhiteSpace(_text))
                return;

            ResolveView();
            _tooltipView?.Show(this, _text, _pointerPosition);
        }

        private void ResolveView()
        {
            if (_tooltipView != null)
                return;

            // Looks up the registered instance first and falls back to a scene search. Once a view
            // is found, the early return skips both.
            _tooltipView = UiTooltipView.Instance;

            if (_tooltipView == null)
                _tooltipView = FindFirstObjectByType<UiTooltipView>();

            if (_tooltipView == null && !_missingViewWarningShown)
            {
                _missingViewWarningShown = true;
                Debug.LogWarning($"[UI Tooltip] {nameof(UiTooltipTrigger)} не нашёл активный {nameof(UiTooltipView)} внутри Canvas.", this);
            }
        }

        private void CancelPendingShow()
        {
            if (_showRoutine == null)
                return;

            StopCoroutine(_showRoutine);
            _showRoutine = null;
        }
    }
}
