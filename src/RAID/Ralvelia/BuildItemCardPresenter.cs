using Landenia;
using RAID.Ralvelia.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// HUD-оформление карточки магазина построек (<see cref="BuildItemView"/>) для
    /// <see cref="BuildCatalogPanel"/>: цвета карточки, размер в ленте, появление (увеличение с
    /// OutBack и проявление через CanvasGroup) и туториальная пульсация.
    /// Доступность карточки не трогает — её показывает сама BuildItemView.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BuildItemView))]
    public sealed class BuildItemCardPresenter : MonoBehaviour
    {
        [SerializeField] private float _cardWidth = 132f;
        [SerializeField] private float _appearDuration = 0.28f;
        [SerializeField] private float _hiddenScale = 0.82f;

        private CanvasGroup _canvasGroup;
        private bool _styled;
        private bool _appearFinished = true;
        private bool _pulseWanted;

        private void OnDestroy()
        {
            KillTweens();
        }

        /// <summary>
        /// Applies the HUD look once; later calls do nothing, so a card restyled on every Show keeps
        /// its state.
        /// </summary>
        public void EnsureStyled()
        {
            CacheComponents();
            if (_styled) return;
            _styled = true;

            var background = GetComponent<Image>();
            if (background != null) background.color = UiChrome.CardBg;

            // Inactive children are included, so a lock label hidden now is styled as well.
            foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != null) text.color = UiChrome.Ink;
            }

            // The bottom strip lays cards out horizontally and controls their width, so a card
            // without a layout element would collapse to zero width.
            var layout = GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = gameObject.AddComponent<LayoutElement>();
                layout.preferredWidth = _cardWidth;
                layout.minWidth = _cardWidth;
            }
        }

        /// <summary>
        /// Resets the card to its hidden pose before the staggered appear.
        /// </summary>
        public void PrepareHidden()
        {
            CacheComponents();
            KillTweens();
            // The pulse owns the scale while active, so it is paused until the card is visible.
            TutorialUiPulse pulse = GetComponent<TutorialUiPulse>();
            if (pulse != null) pulse.SetActive(false);

            _appearFinished = false;
            transform.localScale = Vector3.one * _hiddenScale;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }
        }

        public void PlayAppear(float delay)
        {
            void AnimateIn()
            {
                DOTween.To(t =>
                {
                    // OutBack overshoots t past 1, so the scale briefly grows above 1; alpha is
                    // clamped to 0..1.
                    transform.localScale = Vector3.one * Mathf.LerpUnclamped(_hiddenScale, 1f, t);
                    if (_canvasGroup != null) _canvasGroup.alpha = Mathf.Clamp01(t);
                }, Mathf.Max(0.05f, _appearDuration), Ease.OutBack, transform).OnComplete(SnapVisible);
            }

            CacheComponents();
            KillTweens();
            _appearFinished = false;
            transform.localScale = Vector3.one * _hiddenScale;

            if (delay <= 0.001f)
            {
                AnimateIn();
                return;
            }

            // The empty tween is only a delay; it targets transform, so killing the card's tweens
            // also cancels an appear that has not started yet.
            DOTween.To(_ => { }, delay, Ease.Linear, transform).OnComplete(AnimateIn);
        }

        /// <summary>
        /// Shows the card at once in its final pose and resumes a wanted tutorial pulse.
        /// </summary>
        public void SnapVisible()
        {
            CacheComponents();
            KillTweens();
            transform.localScale = Vector3.one;
            _appearFinished = true;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
            }

            if (_pulseWanted) TutorialUiPulse.Ensure(this)?.SetActive(true);
        }

        /// <summary>
        /// While the card is still appearing the pulse is only remembered, so it does not take the
        /// shrunken appear scale as its base.
        /// </summary>
        public void SetTutorialPulse(bool on)
        {
            _pulseWanted = on;
            if (!on)
            {
                TutorialUiPulse pulse = GetComponent<TutorialUiPulse>();
                if (pulse != null) pulse.SetActive(false);
                return;
            }

            if (_appearFinished) TutorialUiPulse.Ensure(this)?.SetActive(true);
        }

        private void KillTweens()
        {
            DOTween.Kill(transform, false);
        }

        private void CacheComponents()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }
}
