/*
 * A save-slot card that builds its own uGUI hierarchy on first use, then redraws itself from a
 * LoadGameSlotInfo on each Bind. Bind runs EnsureBuilt once to create the border, thumbnail, text
 * rows and two buttons. It then stores the slot and callbacks and calls Refresh to copy the slot's
 * fields into those widgets. The view holds one slot at a time and passes it to
 * SaveSlotThumbnail.Dispose when a different slot replaces it or the card is destroyed. Button
 * clicks forward whichever slot is bound at that moment.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>Карточка слота в стиле Main Menu / Options.</summary>
    [DisallowMultipleComponent]
    public sealed class LoadGameSlotView : MonoBehaviour
    {
        /// <summary>
        /// Card height in UI units; EnsureBuilt's layout offsets fit it, e.g. the thumbnail gets
        /// 148 − 24 = 124 units of height.
        /// </summary>
        public const float CardHeight = 148f;

        private Image _thumb;
        private Text _regionText;
        private Text _nameText;
        private Text _metaText;
        private Text _autosaveText;
        private Button _deleteButton;
        private Button _loadButton;
        /// <summary>
        /// Currently bound slot; the button listeners read this field at click time rather than
        /// capturing a slot.
        /// </summary>
        private LoadGameSlotInfo _slot;
        private Action<LoadGameSlotInfo> _onLoad;
        private Action<LoadGameSlotInfo> _onDelete;

        private void OnDestroy()
        {
            // Guards against a card destroyed before any Bind, or one already cleared.
            if (_slot != null)
            {
                SaveSlotThumbnail.Dispose(_slot);
                _slot = null;
            }
        }

        public void Bind(LoadGameSlotInfo slot, Action<LoadGameSlotInfo> onLoad, Action<LoadGameSlotInfo> onDelete)
        {
            // Rebinding the same slot keeps its thumbnail; only a different previous slot is
            // handed to Dispose, so refreshing a card in place does not release the sprite it is
            // about to show.
            if (_slot != null && _slot != slot)
            {
                SaveSlotThumbnail.Dispose(_slot);
            }

            // Must run before Refresh, which skips every widget whose field is still null.
            EnsureBuilt();
            _slot = slot;
            _onLoad = onLoad;
            _onDelete = onDelete;
            Refresh();
        }

        /// <summary>
        /// Rewrites every widget from _slot so a reused card shows no leftovers from its previous
        /// slot.
        /// </summary>
        private void Refresh()
        {
            if (_slot == null)
            {
                return;
            }

            if (_nameText != null)
            {
                // Falls back to the slot id when the display name is null or empty.
                _nameText.text = string.IsNullOrEmpty(_slot.DisplayName) ? _slot.SlotId : _slot.DisplayName;
            }

            // Если есть скриншот — не показываем заглушку с номером/именем.
            if (_regionText != null)
            {
                // The stub label only appears over the placeholder when no thumbnail sprite is
                // actually loaded, even if HasThumbnail is true.
                bool needStub = !_slot.HasThumbnail || _slot.Thumbnail == null;
                _regionText.gameObject.SetActive(needStub);
                if (needStub)
                {
                    _regionText.text = _slot.RegionLabel;
                }
            }

            if (_metaText != null)
            {
                string saved = LoadGameSaveBrowser.FormatSavedAt(_slot.SavedAtLocal);
                string time = LoadGameSaveBrowser.FormatPlaytime(_slot.PlaytimeSeconds);
                // Gives e.g. "<saved>    ·  <playtime>    ·  <stat>"; the spacing is part of the
                // visible separator.
                _metaText.text = $"{saved}    ·  {time}    ·  {_slot.StatValue}";
            }

            if (_autosaveText != null)
            {
                _autosaveText.gameObject.SetActive(_slot.IsAutosave);
                // The text never changes; only its visibility follows IsAutosave.
                _autosaveText.text = "[Автосохранение]";
            }

            if (_thumb != null)
            {
                if (_slot.HasThumbnail && _slot.Thumbnail != null)
                {
                    _thumb.sprite = _slot.Thumbnail;
                    _thumb.color = Color.white;
                    _thumb.preserveAspect = true;
                    _thumb.type = Image.Type.Simple;
                }
                else
                {
                    _thumb.sprite = null;
                    // Same placeholder colour EnsureBuilt sets, restored when a rebound slot has
                    // no thumbnail.
                    _thumb.color = new Color(0.18f, 0.22f, 0.28f, 1f);
                }
            }
        }

        private void EnsureBuilt()
        {
            // _nameText doubles as the "already built" flag, so repeated Bind calls do not
            // duplicate the hierarchy or the click listeners.
            if (_nameText != null)
            {
                return;
            }

            if (GetComponent<RectTransform>() == null)
            {
                gameObject.AddComponent<RectTransform>();
            }

            var root = gameObject.GetComponent<Image>();
            if (root == null)
            {
                root = gameObject.AddComponent<Image>();
            }

            // The root Image gives the card a hit area and background behind the Border and Inset
            // children.
            root.color = MenuUiTheme.SlotCardBg;

            var border = Create("Border", transform);
            Stretch(border);
            var bImg = border.gameObject.AddComponent<Image>();
            bImg.color = MenuUiTheme.BorderSubtle;
            bImg.raycastTarget = false;
            // Border is drawn first; Inset, 1 unit smaller on each side, covers it and leaves a
            // 1-unit outline.
            border.SetAsFirstSibling();

            var inset = Create("Inset", transform);
            Stretch(inset);
            inset.offsetMin = new Vector2(1f, 1f);
            inset.offsetMax = new Vector2(-1f, -1f);
            var inImg = inset.gameObject.AddComponent<Image>();
            inImg.color = MenuUiTheme.SlotCardBg;

            // ——— Миниатюра 16:9 ———
            var thumbRt = Create("Thumb", transform);
            thumbRt.anchorMin = new Vector2(0f, 0f);
            thumbRt.anchorMax = new Vector2(0f, 1f);
            thumbRt.pivot = new Vector2(0f, 0.5f);
            thumbRt.anchoredPosition = new Vector2(12f, 0f);
            // Anchored to the full height with −24, so the thumbnail is 210 wide and 12 units
            // short of the top and bottom, matching the 12 left offset.
            thumbRt.sizeDelta = new Vector2(210f, -24f);
            _thumb = thumbRt.gameObject.AddComponent<Image>();
            _thumb.color = new Color(0.18f, 0.22f, 0.28f, 1f);

            var regionGo = new GameObject("Region", typeof(RectTransform), typeof(Text));
            // Layer 5 is Unity's built-in UI layer; every created object uses it.
            regionGo.layer = 5;
            regionGo.transform.SetParent(thumbRt, false);
            var regionRt = regionGo.GetComponent<RectTransform>();
            regionRt.anchorMin = new Vector2(0f, 0f);
            regionRt.anchorMax = new Vector2(1f, 0f);
            regionRt.pivot = new Vector2(0f, 0f);
            regionRt.anchoredPosition = new Vector2(8f, 6f);
            // Spans the thumbnail width minus 8 units on each side, 22 units tall, 6 above its
            // bottom edge.
            regionRt.sizeDelta = new Vector2(-16f, 22f);
            _regionText = regionGo.GetComponent<Text>();
            ApplyFont(_regionText, 14, FontStyle.Bold, TextAnchor.MiddleLeft, MenuUiTheme.LabelWhite);

            // ——— Текст ———
            var info = Create("Info", transform);
            info.anchorMin = new Vector2(0f, 0f);
            info.anchorMax = new Vector2(1f, 1f);
            // 236 = 12 thumbnail offset + 210 thumbnail width + 14 gap, so the text column starts
            // right of the thumbnail.
            info.offsetMin = new Vector2(236f, 12f);
            info.offsetMax = new Vector2(-16f, -12f);

            var nameGo = new GameObject("Name", typeof(RectTransform), typeof(Text));
            nameGo.layer = 5;
            nameGo.transform.SetParent(info, false);
            var nameRt = nameGo.GetComponent<RectTransform>();
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0f, 1f);
            nameRt.anchoredPosition = Vector2.zero;
            nameRt.sizeDelta = new Vector2(0f, 28f);
            _nameText = nameGo.GetComponent<Text>();
            ApplyFont(_nameText, 20, FontStyle.Bold, TextAnchor.MiddleLeft, MenuUiTheme.LabelWhite);

            var metaGo = new GameObject("Meta", typeof(RectTransform), typeof(Text));
            metaGo.layer = 5;
            metaGo.transform.SetParent(info, false);
            var metaRt = metaGo.GetComponent<RectTransform>();
            metaRt.anchorMin = new Vector2(0f, 1f);
            metaRt.anchorMax = new Vector2(1f, 1f);
            metaRt.pivot = new Vector2(0f, 1f);
            // Rows stack downward from the top: name 0 to 28, meta 32 to 56, autosave 56 to 76.
            metaRt.anchoredPosition = new Vector2(0f, -32f);
            metaRt.sizeDelta = new Vector2(0f, 24f);
            _metaText = metaGo.GetComponent<Text>();
            ApplyFont(_metaText, 15, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.LabelMuted);

            var autoGo = new GameObject("Autosave", typeof(RectTransform), typeof(Text));
            autoGo.layer = 5;
            autoGo.transform.SetParent(info, false);
            var autoRt = autoGo.GetComponent<RectTransform>();
            autoRt.anchorMin = new Vector2(0f, 1f);
            autoRt.anchorMax = new Vector2(1f, 1f);
            autoRt.pivot = new Vector2(0f, 1f);
            autoRt.anchoredPosition = new Vector2(0f, -56f);
            autoRt.sizeDelta = new Vector2(0f, 20f);
            _autosaveText = autoGo.GetComponent<Text>();
            ApplyFont(_autosaveText, 14, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.LabelMuted);

            // ——— Кнопки: «Удалить» слева, «Загрузить» справа ———
            var actions = Create("Actions", info);
            actions.anchorMin = new Vector2(0f, 0f);
            actions.anchorMax = new Vector2(1f, 0f);
            actions.pivot = new Vector2(0.5f, 0f);
            actions.anchoredPosition = Vector2.zero;
            // A 36-unit strip pinned to the bottom of Info, sharing its 12-unit bottom margin.
            actions.sizeDelta = new Vector2(0f, 36f);

            // Anchors are fractions of the strip width: Delete fills 0 to 0.38, the divider sits
            // at 0.42, and Load fills 0.46 to 1.
            _deleteButton = CreateActionButton(actions, "Btn_Delete", "Удалить", MenuUiTheme.DangerRed, 0f, 0.38f);

            var divider = Create("Divider", actions);
            divider.anchorMin = new Vector2(0.42f, 0.15f);
            divider.anchorMax = new Vector2(0.42f, 0.85f);
            divider.offsetMin = Vector2.zero;
            divider.offsetMax = Vector2.zero;
            divider.gameObject.AddComponent<Image>().color = MenuUiTheme.BorderSubtle;

            _loadButton = CreateActionButton(actions, "Btn_Load", "Загрузить", MenuUiTheme.ButtonPressed, 0.46f, 1f);

            // Null-conditional calls let a card bound without callbacks ignore clicks.
            _deleteButton.onClick.AddListener(() => _onDelete?.Invoke(_slot));
            _loadButton.onClick.AddListener(() => _onLoad?.Invoke(_slot));
        }

        /// <summary>
        /// Builds a stretched button whose Image is both background and click target; the label
        /// ignores raycasts so clicks reach the Image.
        /// </summary>
        private static Button CreateActionButton(RectTransform parent, string name, string label, Color bg, float anchorMinX, float anchorMaxX)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(anchorMinX, 0f);
            rt.anchorMax = new Vector2(anchorMaxX, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.GetComponent<Image>().color = bg;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = go.GetComponent<Image>();

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text)) { layer = 5 };
            labelGo.transform.SetParent(go.transform, false);
            Stretch(labelGo.GetComponent<RectTransform>());
            var text = labelGo.GetComponent<Text>();
            ApplyFont(text, 16, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);
            text.text = label;
            return btn;
        }

        /// <summary>
        /// Creates an empty UI child under parent; SetParent with false keeps the RectTransform
        /// values local to the new parent.
        /// </summary>
        private static RectTransform Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform))
            {
                layer = 5
            };
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Makes rt fill its parent exactly, with zero margins.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void ApplyFont(Text text, int size, FontStyle style, TextAnchor align, Color color)
        {
            // Tries LegacyRuntime.ttf and uses Arial.ttf only if the first lookup returns null.
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = color;
            // Text never intercepts pointer events, so clicks reach the buttons and card
            // underneath.
            text.raycastTarget = false;
            // Overflow on both axes lets long names or metadata run past their rects instead of
            // wrapping or being cut off.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }
    }
}
