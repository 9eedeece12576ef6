using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// What the two flask lists of the mutation lab share: the list panel built on first use, its
    /// fade-in, the instant hide, Escape, and closing with the lab screen or under the edit lock.
    /// A subclass names the panel, picks its side of the screen and fills the rows.
    /// </summary>
    public abstract class LabMutationListController : MonoBehaviour
    {
        private const int OverlaySortingOrder = 120;

        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabInteractionController _interaction;

        [Header("Layout")]
        [SerializeField] private float _panelWidth = 380f;
        [SerializeField] private float _rowHeight = 48f;
        [SerializeField] private float _maxListHeight = 460f;
        [SerializeField] private float _fadeDuration = 0.18f;

        private RectTransform _panel;
        private RectTransform _content;
        private CanvasGroup _group;
        private Text _title;
        private ColbSelectable _target;

        public bool IsVisible => _panel != null && _panel.gameObject.activeSelf;

        protected LabMutationController Mutation => _mutation;
        protected LabInteractionController Interaction => _interaction;
        protected RectTransform Content => _content;
        protected float RowHeight => _rowHeight;

        /// <summary>The flask the list is open for; null once it is hidden.</summary>
        protected ColbSelectable Target => _target;

        protected abstract string CanvasName { get; }
        protected abstract string PanelName { get; }
        protected abstract string Title { get; }

        /// <summary>The list opens at the right edge of the screen, else at the left.</summary>
        protected abstract bool OpensOnRight { get; }

        /// <summary>Adds the rows under <see cref="Content"/> and returns how many there are.</summary>
        protected abstract int BuildRows();

        private void Awake()
        {
            if (_interaction == null)
                _interaction = FindFirstObjectByType<LabInteractionController>();
            ResolveData();
        }

        protected virtual void OnDisable()
        {
            ForceHide();
        }

        private void OnDestroy()
        {
            if (_group != null)
                DOTween.Kill(_group);
        }

        private void LateUpdate()
        {
            if (IsVisible && (_mutation == null || !_mutation.IsLabUiActive || _mutation.IsEditLocked))
                ForceHide();
        }

        public void ShowFor(ColbSelectable colb)
        {
            if (colb == null)
                return;
            ResolveData();
            if (_mutation != null && (!_mutation.IsLabUiActive || _mutation.IsEditLocked))
                return;

            OnShowing();
            EnsureBuilt();
            _target = colb;
            _title.text = Title;
            Rebuild();

            DOTween.Kill(_group);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            _group.interactable = true;
            _group.blocksRaycasts = true;
            _group.alpha = 0f;
            DOTween.To(t => _group.alpha = t, Mathf.Max(0.01f, _fadeDuration), Ease.OutCubic, _group);
        }

        /// <summary>Мгновенно, без анимации.</summary>
        public void ForceHide()
        {
            _target = null;
            if (_panel == null || !_panel.gameObject.activeSelf)
                return;

            DOTween.Kill(_group);
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _panel.gameObject.SetActive(false);
        }

        public bool TryHandleBack()
        {
            if (!IsVisible)
                return false;

            ForceHide();
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            return true;
        }

        /// <summary>Called by <see cref="ShowFor"/> once the list may open, before it is built.</summary>
        protected virtual void OnShowing()
        {
        }

        /// <summary>Finds the references left unset; the lab controller may have been inactive when Awake searched for it.</summary>
        protected virtual void ResolveData()
        {
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
        }

        /// <summary>Replaces the rows and fits the panel to them, up to the maximum list height.</summary>
        protected void Rebuild()
        {
            LabPanelUi.ClearRows(_content);
            int rows = BuildRows();
            float contentHeight = rows * (_rowHeight + 4f) + 4f;
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            _panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(_maxListHeight, contentHeight) + 104f);
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_panel != null)
                return;

            LabPanelUi.ListPanel parts = LabPanelUi.BuildListPanel(
                LabPanelUi.ResolveHost(this, CanvasName, OverlaySortingOrder), PanelName,
                new Vector2(_panelWidth, _maxListHeight + 104f), () => TryHandleBack());
            _panel = parts.Panel;
            _group = parts.Group;
            _title = parts.Title;
            _content = parts.Content;
            float x = OpensOnRight ? 1f : 0f;
            _panel.anchorMin = new Vector2(x, 0.5f);
            _panel.anchorMax = new Vector2(x, 0.5f);
            _panel.pivot = new Vector2(x, 0.5f);
            _panel.anchoredPosition = new Vector2(OpensOnRight ? -32f : 32f, 0f);
        }
    }
}
