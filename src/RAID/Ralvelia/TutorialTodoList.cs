/*
 * Shows a floating task checklist in the top-right corner of its parent. Show replaces the rows
 * with new items and slides the window in, SetDone and SetLabel change single rows by index, and
 * AreAllDone reports when every row is checked. EnsureLayout finds or builds the window, title and
 * items container by child name, and it runs in Awake and on every Show, so the serialized
 * references may be left empty. Tweens are stopped through DOTween.Kill on the window root or a
 * row root before a new one starts, on hide, and on destroy.
 */
using System.Collections.Generic;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Правый список «Задания»:
    /// пункты с галочкой, короткий поп-ап при выполнении.
    /// Текст целей можно менять на лету.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialTodoList : MonoBehaviour
    {
        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Text _titleText;
        [SerializeField] private RectTransform _itemsRoot;

        private static readonly Color WindowBg = new(0.08f, 0.1f, 0.14f, 0.94f);
        private static readonly Color TitleColor = new(0.92f, 0.78f, 0.35f, 1f);
        private static readonly Color OpenColor = new(0.94f, 0.92f, 0.86f, 1f);
        private static readonly Color DoneColor = new(0.55f, 0.62f, 0.5f, 0.85f);
        /// <summary>
        /// Rest position of the window's top-right pivot, 22 px left of and 20 px below the
        /// parent's top-right corner; PlayAppear starts from an offset of it.
        /// </summary>
        private static readonly Vector2 ShownPos = new(-22f, -20f);

        /// <summary>
        /// Holds one entry per item passed to Show, in the same order, so the index given to
        /// SetDone and SetLabel is the item's position in that list.
        /// </summary>
        private readonly List<TodoRow> _rows = new();
        private bool _isShown;

        public bool IsShown => _isShown;

        private void Awake()
        {
            EnsureLayout();
            // In edit mode the layout is built but left visible; only in play mode does the list
            // start hidden until Show.
            if (Application.isPlaying)
            {
                HideImmediate();
            }
        }

        /// <summary>
        /// The cast makes the call pick the IReadOnlyList overload instead of this params one.
        /// </summary>
        public void Show(string title, params string[] items) => Show(title, (IReadOnlyList<string>)items);

        /// <summary>Показать список с заданиями нового урока.</summary>
        public void Show(string title, IReadOnlyList<string> items)
        {
            EnsureLayout();
            // A null or empty item list returns before anything changes, so the previous rows and
            // visibility stay as they were.
            if (_root == null || items == null || items.Count == 0)
            {
                return;
            }

            ClearRows();

            if (_titleText != null)
            {
                _titleText.text = string.IsNullOrWhiteSpace(title) ? "Задания" : title;
            }

            for (var i = 0; i < items.Count; i++)
            {
                CreateRow(items[i], done: false);
            }

            // Both this object and the root are activated because HideImmediate only deactivates
            // the root. Moving to last sibling draws the list above its siblings.
            gameObject.SetActive(true);
            _root.gameObject.SetActive(true);
            transform.SetAsLastSibling();

            if (_canvasGroup != null)
            {
                // The list never blocks clicks, so controls under it stay usable while it is
                // shown.
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            _isShown = true;
            PlayAppear();
        }

        /// <summary>Отметить пункт как выполненный (галочка с поп-апом).</summary>
        public void SetDone(int index, bool done = true)
        {
            if (index < 0 || index >= _rows.Count)
            {
                return;
            }

            var row = _rows[index];
            // Setting the state a row already has does nothing, so the punch only plays on a real
            // change; unchecking a row plays none.
            if (row.Done == done)
            {
                return;
            }

            row.Done = done;
            ApplyRowVisual(row);

            if (done && row.Root != null)
            {
                // Stopping an earlier punch and resetting the scale first keeps quick repeated
                // checks from leaving the row at a scale other than one.
                DOTween.Kill(row.Root);
                row.Root.localScale = Vector3.one;
                row.Root.DOPunchScale(new Vector3(0.05f, 0.08f, 0f), 0.2f);
            }
        }

        /// <summary>Переписать текст цели.</summary>
        public void SetLabel(int index, string label)
        {
            if (index < 0 || index >= _rows.Count)
            {
                return;
            }

            var row = _rows[index];
            // A null label is stored as empty, so the row then shows only its box or tick prefix.
            var next = label ?? string.Empty;
            if (row.Label == next)
            {
                return;
            }

            row.Label = next;
            ApplyRowVisual(row);
        }

        public bool AreAllDone()
        {
            // An empty list, including one never shown, counts as not done.
            if (_rows.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < _rows.Count; i++)
            {
                if (!_rows[i].Done)
                {
                    return false;
                }
            }

            return true;
        }

        public void HideImmediate()
        {
            // The appear tween is stopped first so it cannot keep writing alpha and position after
            // the hide. Rows stay in place, so SetDone and AreAllDone keep working while the list
            // is hidden.
            KillTween();
            _isShown = false;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            if (_root != null)
            {
                _root.localScale = Vector3.one;
                _root.gameObject.SetActive(false);
            }
        }

        private void OnDestroy() => KillTween();
        
        private void PlayAppear()
        {
            if (_root == null)
            {
                return;
            }

            KillTween();
            // from is (6, −12), so the window slides 28 px left and 8 px down to ShownPos. At the
            // same time it scales from 0.96 to 1 and fades from 0 to 1 over 0.32 s with a cubic
            // ease-out.
            var from = ShownPos + new Vector2(28f, 8f);
            _root.anchoredPosition = from;
            _root.localScale = Vector3.one * 0.96f;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }

            DOTween.To(t =>
            {
                // The callback can run after the root is destroyed, so it stops writing once _root
                // is gone.
                if (_root == null)
                {
                    return;
                }

                _root.anchoredPosition = Vector2.LerpUnclamped(from, ShownPos, t);
                _root.localScale = Vector3.one * Mathf.LerpUnclamped(0.96f, 1f, t);
                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = t;
                }
            }, 0.32f, Ease.OutCubic, _root);
        }

        private void KillTween()
        {
            if (_root != null)
            {
                DOTween.Kill(_root);
            }
        }

        /// <summary>
        /// Each part is searched for by name before it is built, so calls from Awake and every Show
        /// don't create duplicate children.
        /// </summary>
        public void EnsureLayout()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_root == null)
            {
                var rootTr = transform.Find("TodoRoot");
                var rootObj = rootTr != null ? rootTr.gameObject : new GameObject("TodoRoot", typeof(RectTransform), typeof(Image));
                rootObj.transform.SetParent(transform, false);
                _root = rootObj.GetComponent<RectTransform>();
                _root.anchorMin = new Vector2(1f, 1f);
                _root.anchorMax = new Vector2(1f, 1f);
                _root.pivot = new Vector2(1f, 1f);
                _root.anchoredPosition = ShownPos;
                _root.sizeDelta = new Vector2(320f, 180f);
                var bg = rootObj.GetComponent<Image>();
                bg.color = WindowBg;
                bg.raycastTarget = false;
            }

            if (_titleText == null)
            {
                var titleTr = _root.Find("Title");
                if (titleTr == null)
                {
                    var titleObj = new GameObject("Title", typeof(RectTransform), typeof(Text));
                    titleObj.transform.SetParent(_root, false);
                    var titleRt = titleObj.GetComponent<RectTransform>();
                    titleRt.anchorMin = new Vector2(0f, 1f);
                    titleRt.anchorMax = new Vector2(1f, 1f);
                    titleRt.pivot = new Vector2(0.5f, 1f);
                    titleRt.anchoredPosition = new Vector2(7.13f, -17.3f);
                    titleRt.sizeDelta = new Vector2(-42.26f, 24.35f);
                    _titleText = titleObj.GetComponent<Text>();
                    ApplyText(_titleText, 16, FontStyle.Bold, TextAnchor.MiddleLeft, TitleColor);
                    _titleText.text = "Задания";
                }
                else
                {
                    _titleText = titleTr.GetComponent<Text>();
                }
            }

            if (_titleText != null)
            {
                _titleText.font = UiFont.Resolve();
            }

            if (_itemsRoot == null)
            {
                var itemsTr = _root.Find("Items");
                if (itemsTr == null)
                {
                    // The layout group sizes rows to the full width with 6 px spacing, and the
                    // fitter sets the container's height from the rows. For example, three 22 px
                    // rows give 3×22 + 2×6 = 78.
                    var itemsObj = new GameObject("Items", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
                    itemsObj.transform.SetParent(_root, false);
                    _itemsRoot = itemsObj.GetComponent<RectTransform>();
                    var layout = itemsObj.GetComponent<VerticalLayoutGroup>();
                    layout.spacing = 6f;
                    layout.childAlignment = TextAnchor.UpperLeft;
                    layout.childControlHeight = true;
                    layout.childControlWidth = true;
                    layout.childForceExpandHeight = false;
                    layout.childForceExpandWidth = true;
                    var fitter = itemsObj.GetComponent<ContentSizeFitter>();
                    fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }
                else
                {
                    _itemsRoot = itemsTr as RectTransform;
                }
            }

            if (_itemsRoot != null)
            {
                ApplyItemsLayout(_itemsRoot);
            }
        }

        /// <summary>
        /// Applied on every EnsureLayout call, including to a found Items object. With pivot x 0.5,
        /// the offset 7.13 and width delta −42.26 put the left edge 28.26 px and the right edge 14
        /// px in from the window's sides, the same column as the title. The height delta is kept so
        /// the fitter's value is not overwritten.
        /// </summary>
        private static void ApplyItemsLayout(RectTransform itemsRoot)
        {
            itemsRoot.anchorMin = new Vector2(0f, 0f);
            itemsRoot.anchorMax = new Vector2(1f, 1f);
            itemsRoot.pivot = new Vector2(0.5f, 0.5f);
            itemsRoot.anchoredPosition = new Vector2(7.13f, -15f);
            itemsRoot.sizeDelta = new Vector2(-42.26f, itemsRoot.sizeDelta.y);
        }

        private void ClearRows()
        {
            // Each row's tweens are killed before its object is destroyed. Unity removes the
            // object at the end of the frame, but the list is emptied at once, so indices restart
            // at zero for the new rows.
            for (var i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Root != null)
                {
                    DOTween.Kill(_rows[i].Root);
                    Destroy(_rows[i].Root.gameObject);
                }
            }

            _rows.Clear();
        }

        private void CreateRow(string label, bool done)
        {
            // Each row is a single Text, given a fixed 22 px height by its LayoutElement and
            // placed by the container's layout group.
            var obj = new GameObject("TodoItem", typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            obj.transform.SetParent(_itemsRoot, false);

            var text = obj.GetComponent<Text>();
            ApplyText(text, 15, FontStyle.Normal, TextAnchor.MiddleLeft, OpenColor);
            var layout = obj.GetComponent<LayoutElement>();
            layout.minHeight = 22f;
            layout.preferredHeight = 22f;

            var row = new TodoRow
            {
                Root = obj.GetComponent<RectTransform>(),
                LabelText = text,
                Label = label,
                Done = done,
            };
            _rows.Add(row);
            ApplyRowVisual(row);
        }

        /// <summary>
        /// The shown text is rebuilt from Label with a prefix: a tick with dimmed italic text when
        /// done, or an empty box in normal style when open. Label itself never holds the prefix.
        /// </summary>
        private static void ApplyRowVisual(TodoRow row)
        {
            if (row.LabelText == null)
            {
                return;
            }

            if (row.Done)
            {
                row.LabelText.text = "✓  " + row.Label;
                row.LabelText.color = DoneColor;
                row.LabelText.fontStyle = FontStyle.Italic;
            }
            else
            {
                row.LabelText.text = "☐  " + row.Label;
                row.LabelText.color = OpenColor;
                row.LabelText.fontStyle = FontStyle.Normal;
            }
        }

        private static void ApplyText(Text text, int size, FontStyle style, TextAnchor anchor, Color color)
        {
            UiFont.Apply(text, size, style, anchor, color);
            text.raycastTarget = false;
        }

        private sealed class TodoRow
        {
            public RectTransform Root;
            public Text LabelText;
            public string Label;
            public bool Done;
        }
    }
}
