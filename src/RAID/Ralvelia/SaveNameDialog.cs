/*
 * Shows a modal prompt for a save name, then passes a sanitized slot id to the caller's confirm
 * callback, or calls the cancel callback when the prompt is dismissed. The UI is either found
 * under this object by fixed child paths or built in code by BuildHierarchy. EnsureSetup must run
 * before use so references are resolved and buttons wired, and Show calls it itself. Visibility is
 * held in two places: the SaveAsRoot object's active state and the CanvasGroup's alpha, raycast
 * and interactable flags. Confirm and cancel both clear the stored callbacks before one of them
 * runs, so each Show gets at most one answer.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Запрос имени файла перед сохранением / сохранением как.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SaveNameDialog : MonoBehaviour
    {
        /// <summary>
        /// When true and no root is assigned, EnsureSetup builds the whole dialog in code. EnsureOn
        /// turns it off after its own build, so later setups only look children up by path.
        /// </summary>
        [SerializeField] private bool _buildIfMissing = true;
        [SerializeField] private RectTransform _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private InputField _input;
        [SerializeField] private Text _hintText;

        /// <summary>
        /// Tracks what Show and Hide last did. EnsureSetup reads it to avoid hiding an open dialog,
        /// and Update ignores keys while it is false.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Set after the first WireButtons call, so buttons are not looked up again on later
        /// EnsureSetup calls.
        /// </summary>
        private bool _wired;
        /// <summary>
        /// Callbacks for the current Show. Hide clears them before either one is invoked.
        /// </summary>
        private Action<string> _onConfirm;
        private Action _onCancel;

        public bool IsVisible => _visible;

        /// <summary>
        /// If setup leaves no root, this does nothing and stores no callbacks, so neither callback
        /// fires for that call. A blank or whitespace suggestion is replaced by SuggestDefaultName.
        /// </summary>
        public void Show(string suggestedName, Action<string> onConfirm, Action onCancel = null)
        {
            EnsureSetup();
            if (_root == null)
                return;

            _onConfirm = onConfirm;
            _onCancel = onCancel;

            if (_input != null)
            {
                _input.text = string.IsNullOrWhiteSpace(suggestedName)
                    ? SuggestDefaultName()
                    : suggestedName;
                // Activating and selecting the field puts the caret in it, so typing or pressing
                // Enter works straight away.
                _input.ActivateInputField();
                _input.Select();
            }

            if (_hintText != null)
                _hintText.text = "Имя файла сохранения";

            _root.gameObject.SetActive(true);
            SetVisibleState(true);
            _visible = true;
            // Moving this object to the end of its parent's children draws it above its siblings,
            // so the dialog covers the UI it was opened from.
            transform.SetAsLastSibling();
        }

        /// <summary>
        /// Only Confirm passes false, and then the cancel callback is dropped instead of called.
        /// Both callbacks are cleared before cancel runs, so a cancel callback that calls Show
        /// again keeps its new callbacks.
        /// </summary>
        public void Hide(bool cancelled = true)
        {
            if (_root != null)
                _root.gameObject.SetActive(false);
            SetVisibleState(false);
            _visible = false;

            var cancel = _onCancel;
            _onConfirm = null;
            _onCancel = null;

            if (cancelled)
                cancel?.Invoke();
        }

        /// <summary>
        /// Builds the UI only when no root exists and building is allowed; otherwise it fills any
        /// null references from the fixed child paths. Buttons are wired once, and a dialog that is
        /// not open has its CanvasGroup forced invisible.
        /// </summary>
        public void EnsureSetup()
        {
            if (_root == null && _buildIfMissing)
                BuildHierarchy();
            else
                ResolveMissingRefs();

            if (!_wired)
            {
                WireButtons();
                _wired = true;
            }

            if (!_visible)
                SetVisibleState(false);
        }

        /// <summary>
        /// Returns "save_" plus the local time in yyyyMMdd_HHmm form, so two suggestions made in
        /// the same minute are identical.
        /// </summary>
        public static string SuggestDefaultName()
        {
            return "save_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
        }

        /// <summary>Безопасное имя файла слота.</summary>
        public static string SanitizeSlotId(string raw)
        {
            // Trims the input, keeps letters, digits, '-' and '_', and turns every other character
            // into '_' one for one, so the trimmed length is kept. For example, "  My save! "
            // becomes "My_save_". The letter test is Unicode, so Cyrillic names pass unchanged.
            // Blank input gives an empty string, which Confirm rejects, while input made only of
            // symbols, such as "..", gives "__" and is accepted.
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            var trimmed = raw.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    sb.Append(c);
                else
                    sb.Append('_');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Looks up each missing reference by the same child names that BuildHierarchy creates, so
        /// a prefab laid out with those names works without assignments. A path that is not found
        /// leaves its field null, and code that uses that field skips its part.
        /// </summary>
        private void ResolveMissingRefs()
        {
            if (_root == null) _root = transform.Find("SaveAsRoot") as RectTransform;
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_input == null)
            {
                var inputT = transform.Find("SaveAsRoot/Window/Input");
                if (inputT != null)
                    _input = inputT.GetComponent<InputField>();
            }

            if (_hintText == null)
            {
                var hintT = transform.Find("SaveAsRoot/Window/Hint");
                if (hintT != null)
                    _hintText = hintT.GetComponent<Text>();
            }
        }

        /// <summary>
        /// Without a CanvasGroup this does nothing, and visibility then depends only on the root's
        /// active state. Turning off blocksRaycasts as well as alpha stops a hidden dialog from
        /// catching clicks on the UI beneath it.
        /// </summary>
        private void SetVisibleState(bool visible)
        {
            if (_canvasGroup == null)
                return;
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        /// <summary>
        /// A click on the backdrop counts as cancel, the same as the Cancel button.
        /// </summary>
        private void WireButtons()
        {
            WireButton("SaveAsRoot/Window/Buttons/Btn_Cancel", () => Hide(true));
            WireButton("SaveAsRoot/Window/Buttons/Btn_Confirm", Confirm);
            WireButton("SaveAsRoot/Backdrop", () => Hide(true));
        }

        /// <summary>
        /// Skips a path that has no object or no Button, without reporting it. Existing listeners
        /// are removed first, so calling this again replaces the handler instead of adding a second
        /// one.
        /// </summary>
        private void WireButton(string path, Action action)
        {
            var t = transform.Find(path);
            if (t == null)
                return;
            var btn = t.GetComponent<Button>();
            if (btn == null)
                return;
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => action());
        }

        /// <summary>
        /// Works on the sanitized id, not the raw text. An empty result puts a prompt in the hint
        /// line and keeps the dialog open with its callbacks intact. The confirm callback is copied
        /// before Hide(false) because Hide clears it, and false tells Hide not to call cancel.
        /// </summary>
        private void Confirm()
        {
            var raw = _input != null ? _input.text : string.Empty;
            var id = SanitizeSlotId(raw);
            if (string.IsNullOrWhiteSpace(id))
            {
                if (_hintText != null)
                    _hintText.text = "Введите имя сохранения";
                return;
            }

            var cb = _onConfirm;
            Hide(false);
            cb?.Invoke(id);
        }

        /// <summary>
        /// Enter or keypad Enter confirms while the field has focus. Keyboard.current is null when
        /// no keyboard is present, and the check is skipped then.
        /// </summary>
        private void Update()
        {
            if (!_visible || _input == null || Keyboard.current == null)
                return;

            if (_input.isFocused &&
                (Keyboard.current.enterKey.wasPressedThisFrame ||
                 Keyboard.current.numpadEnterKey.wasPressedThisFrame))
            {
                Confirm();
            }
        }

        /// <summary>
        /// Creates the full layout under this object: a full-screen dimmed backdrop button and a
        /// centred 520 by 260 window with title, hint, input field and a Cancel/Save button row.
        /// Child names must match the paths used by ResolveMissingRefs and WireButtons. The dialog
        /// is left hidden at the end.
        /// </summary>
        private void BuildHierarchy()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // StretchFull dereferences this, so the object needs a RectTransform; EnsureOn creates
            // it with one.
            var selfRt = GetComponent<RectTransform>();
            StretchFull(selfRt);

            _root = CreateChild("SaveAsRoot", transform);
            StretchFull(_root);

            var backdropGo = new GameObject("Backdrop",
                typeof(RectTransform), typeof(Image), typeof(Button));
            backdropGo.layer = 5;
            backdropGo.transform.SetParent(_root, false);
            var backdropRt = backdropGo.GetComponent<RectTransform>();
            StretchFull(backdropRt);
            var backdrop = backdropGo.GetComponent<Image>();
            backdrop.color = MenuUiTheme.DimBackdrop;
            var backdropBtn = backdropGo.GetComponent<Button>();
            // With no transition, the backdrop keeps its tint when hovered or clicked.
            backdropBtn.transition = Selectable.Transition.None;

            var windowGo = new GameObject("Window", typeof(RectTransform), typeof(Image));
            windowGo.layer = 5;
            windowGo.transform.SetParent(_root, false);
            var windowRt = windowGo.GetComponent<RectTransform>();
            windowRt.anchorMin = new Vector2(0.5f, 0.5f);
            windowRt.anchorMax = new Vector2(0.5f, 0.5f);
            windowRt.pivot = new Vector2(0.5f, 0.5f);
            // Centre anchors make sizeDelta the actual size, 520 by 260 canvas units.
            windowRt.sizeDelta = new Vector2(520f, 260f);
            var windowImg = windowGo.GetComponent<Image>();
            windowImg.color = MenuUiTheme.PanelBg;

            var borderGo = new GameObject("Border", typeof(RectTransform), typeof(Image));
            borderGo.layer = 5;
            borderGo.transform.SetParent(windowGo.transform, false);
            var borderRt = borderGo.GetComponent<RectTransform>();
            StretchFull(borderRt);
            var borderImg = borderGo.GetComponent<Image>();
            borderImg.color = MenuUiTheme.BorderActive;
            // Raycasts are off, so this decorative full-size border never takes clicks.
            borderImg.raycastTarget = false;

            var titleGo = new GameObject("Title", typeof(RectTransform), typeof(Text));
            titleGo.layer = 5;
            titleGo.transform.SetParent(windowGo.transform, false);
            var titleRt = titleGo.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            // The title is anchored to the top and stretched in width. A sizeDelta.x of -40 makes
            // it 40 narrower than the window, so 480 wide, and it sits 20 below the top edge.
            titleRt.anchoredPosition = new Vector2(0f, -20f);
            titleRt.sizeDelta = new Vector2(-40f, 36f);
            var title = titleGo.GetComponent<Text>();
            ApplyFont(title, 26, FontStyle.Bold, TextAnchor.MiddleCenter, MenuUiTheme.AccentGold);
            title.text = "Сохранить как";

            var hintGo = new GameObject("Hint", typeof(RectTransform), typeof(Text));
            hintGo.layer = 5;
            hintGo.transform.SetParent(windowGo.transform, false);
            var hintRt = hintGo.GetComponent<RectTransform>();
            hintRt.anchorMin = new Vector2(0f, 1f);
            hintRt.anchorMax = new Vector2(1f, 1f);
            hintRt.pivot = new Vector2(0.5f, 1f);
            // Placed 64 below the top, under the 36-high title that ends at 56. Its width is the
            // window less 48, which is 472.
            hintRt.anchoredPosition = new Vector2(0f, -64f);
            hintRt.sizeDelta = new Vector2(-48f, 24f);
            // The hint Text is also kept in a field because Show and Confirm rewrite its text.
            _hintText = hintGo.GetComponent<Text>();
            ApplyFont(_hintText, 16, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelMuted);
            _hintText.text = "Имя файла сохранения";

            var inputGo = new GameObject("Input",
                typeof(RectTransform), typeof(Image), typeof(InputField));
            inputGo.layer = 5;
            inputGo.transform.SetParent(windowGo.transform, false);
            var inputRt = inputGo.GetComponent<RectTransform>();
            inputRt.anchorMin = new Vector2(0.5f, 0.5f);
            inputRt.anchorMax = new Vector2(0.5f, 0.5f);
            inputRt.pivot = new Vector2(0.5f, 0.5f);
            inputRt.anchoredPosition = new Vector2(0f, 8f);
            // Centred 8 above the window's middle, 420 by 44.
            inputRt.sizeDelta = new Vector2(420f, 44f);
            var inputBg = inputGo.GetComponent<Image>();
            inputBg.color = MenuUiTheme.ButtonPressed;

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.layer = 5;
            textGo.transform.SetParent(inputGo.transform, false);
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            // The offsets inset the text 14 from each side and 6 from top and bottom, leaving 32
            // of the field's 44 height for the line.
            textRt.offsetMin = new Vector2(14f, 6f);
            textRt.offsetMax = new Vector2(-14f, -6f);
            var inputText = textGo.GetComponent<Text>();
            ApplyFont(inputText, 18, FontStyle.Normal, TextAnchor.MiddleLeft, MenuUiTheme.LabelWhite);
            inputText.supportRichText = false;
            // Order matters here: ApplyFont disables raycasting on every Text, and this line turns
            // it back on for the typed text only.
            inputText.raycastTarget = true;

            var phGo = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
            phGo.layer = 5;
            phGo.transform.SetParent(inputGo.transform, false);
            var phRt = phGo.GetComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero;
            phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(14f, 6f);
            phRt.offsetMax = new Vector2(-14f, -6f);
            var placeholder = phGo.GetComponent<Text>();
            ApplyFont(placeholder, 18, FontStyle.Italic, TextAnchor.MiddleLeft, MenuUiTheme.LabelMuted);
            placeholder.text = "my_save";

            _input = inputGo.GetComponent<InputField>();
            _input.textComponent = inputText;
            _input.placeholder = placeholder;
            // Typed names are capped at 48 characters. Sanitizing replaces characters one for one
            // after trimming, so a confirmed slot id is also at most 48 long.
            _input.characterLimit = 48;
            _input.contentType = InputField.ContentType.Standard;
            _input.lineType = InputField.LineType.SingleLine;

            var buttonsRt = CreateChild("Buttons", windowGo.transform);
            buttonsRt.anchorMin = new Vector2(0f, 0f);
            buttonsRt.anchorMax = new Vector2(1f, 0f);
            buttonsRt.pivot = new Vector2(0.5f, 0f);
            buttonsRt.anchoredPosition = new Vector2(0f, 22f);
            // Bottom row, 22 above the window edge and 44 high, with width 520 less 56, which is
            // 464. With 16 spacing and forced width expansion, each of the two buttons gets (464 -
            // 16) / 2 = 224.
            buttonsRt.sizeDelta = new Vector2(-56f, 44f);
            var hlg = buttonsRt.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 16f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = true;
            hlg.childForceExpandHeight = true;

            // Creation order sets the layout, Cancel on the left and Save on the right. These
            // names are the ones WireButtons looks up.
            CreateActionButton(buttonsRt, "Btn_Cancel", "Отмена");
            CreateActionButton(buttonsRt, "Btn_Confirm", "Сохранить");

            // The built dialog starts closed, and Show activates it.
            _root.gameObject.SetActive(false);
            SetVisibleState(false);
        }

        /// <summary>
        /// Makes one layout-driven button with a background, a full-size border that takes no
        /// clicks, and a centred label. The background is the target graphic, so the button's
        /// colour transitions tint it.
        /// </summary>
        private static Button CreateActionButton(RectTransform parent, string name, string label)
        {
            var go = new GameObject(name,
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            var le = go.GetComponent<LayoutElement>();
            le.preferredHeight = 42f;

            var bg = go.GetComponent<Image>();
            bg.color = MenuUiTheme.ButtonColor;

            var border = new GameObject("Border", typeof(RectTransform), typeof(Image));
            border.layer = 5;
            border.transform.SetParent(go.transform, false);
            StretchFull(border.GetComponent<RectTransform>());
            border.GetComponent<Image>().color = MenuUiTheme.BorderActive;
            border.GetComponent<Image>().raycastTarget = false;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;

            var textGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            textGo.layer = 5;
            textGo.transform.SetParent(go.transform, false);
            StretchFull(textGo.GetComponent<RectTransform>());
            var text = textGo.GetComponent<Text>();
            ApplyFont(text, 18, FontStyle.Normal, TextAnchor.MiddleCenter, MenuUiTheme.LabelWhite);
            text.text = label;

            return btn;
        }

        /// <summary>
        /// Passing false to SetParent keeps the new object's local values instead of changing them
        /// to hold its world position.
        /// </summary>
        private static RectTransform CreateChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Makes the rect fill its parent exactly: anchors at the corners, zero offsets and unit
        /// scale.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Every label uses the built-in LegacyRuntime font, or Arial when that lookup returns
        /// null. Raycasting is switched off and overflow is allowed both ways, so text neither
        /// catches clicks nor wraps or clips at its rect.
        /// </summary>
        private static void ApplyFont(
            Text text, int size, FontStyle style, TextAnchor align, Color color)
        {
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null)
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = align;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// Returns the child named SaveNameDialog under the parent, creating and building it on
        /// first use. If an existing child lacks the component, the result is null. Building is
        /// switched on for the new instance's first setup and then off, so later setups on it only
        /// resolve references by path.
        /// </summary>
        public static SaveNameDialog EnsureOn(Transform parent)
        {
            var existing = parent.Find("SaveNameDialog");
            if (existing != null)
            {
                var dialog = existing.GetComponent<SaveNameDialog>();
                dialog?.EnsureSetup();
                return dialog;
            }

            var go = new GameObject("SaveNameDialog",
                typeof(RectTransform), typeof(CanvasGroup), typeof(SaveNameDialog));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            StretchFull(go.GetComponent<RectTransform>());
            var created = go.GetComponent<SaveNameDialog>();
            created._buildIfMissing = true;
            created.EnsureSetup();
            created._buildIfMissing = false;
            return created;
        }
    }
}
