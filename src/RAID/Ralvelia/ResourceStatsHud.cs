/*
 * Drives a top bar of UI chips showing the WorldClock's year, week, day, phase label and clock,
 * and the GameManager's money, Prestige points and Storage fill, and spawns popups when money or
 * points change. Awake finds the clock and manager and calls EnsureReady, which either wires text
 * fields from an existing child named ResourceBar (adding any missing calendar and prestige chips)
 * or builds the bar in code. Once built, LateUpdate polls the sources each frame and writes a text
 * only when its formatted value differs from the cached one. It also re-subscribes the popup
 * handlers whenever the Economy or Prestige instance changes. OnDisable detaches the handlers, and
 * the next LateUpdate reattaches them.
 */
using Landenia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Верхняя панель ресурсов: календарь (год/неделя/день), время суток, деньги, понты и склад.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class ResourceStatsHud : MonoBehaviour
    {
        /// <summary>
        /// Palette for generated chips; CreateStatChip picks the dark background and on-dark text
        /// colors when its dark flag is set, which BuildHierarchy does for the year and week chips.
        /// </summary>
        static readonly Color BarBg = new Color(0.10f, 0.07f, 0.05f, 0.94f);
        static readonly Color ChipBg = new Color(0.88f, 0.82f, 0.70f, 1f);
        static readonly Color ChipBgDark = new Color(0.22f, 0.16f, 0.12f, 1f);
        static readonly Color CaptionColor = new Color(0.45f, 0.32f, 0.18f, 1f);
        static readonly Color CaptionOnDark = new Color(0.85f, 0.72f, 0.45f, 1f);
        static readonly Color ValueColor = new Color(0.16f, 0.10f, 0.06f, 1f);
        static readonly Color ValueOnDark = new Color(0.98f, 0.90f, 0.70f, 1f);
        static readonly Color Accent = new Color(0.72f, 0.52f, 0.22f, 1f);

        /// <summary>
        /// Popup tint per event; the spend and loss colors default to identical values, but each
        /// can be changed in the inspector.
        /// </summary>
        [SerializeField] Color _moneyGainColor = new Color(0.35f, 0.85f, 0.40f, 1f);
        [SerializeField] Color _prestigeGainColor = new Color(1f, 0.72f, 0.20f, 1f);
        [SerializeField] Color _moneySpendColor = new Color(0.90f, 0.30f, 0.25f, 1f);
        [SerializeField] Color _prestigeLossColor = new Color(0.90f, 0.30f, 0.25f, 1f);

        /// <summary>
        /// If left empty, the clock is resolved in Awake and resolved again in each LateUpdate for
        /// as long as it stays null.
        /// </summary>
        [Header("Refs")]
        [SerializeField] WorldClock _clock;
        /// <summary>
        /// Looked up once in Awake when empty and never searched again, so without a manager
        /// LateUpdate refreshes only the clock.
        /// </summary>
        [SerializeField] GameManager _gameManager;
        /// <summary>
        /// Parent of all chips; if empty, EnsureReady looks for a direct child named ResourceBar,
        /// and BuildHierarchy creates and assigns one.
        /// </summary>
        [SerializeField] RectTransform _barRoot;

        /// <summary>
        /// Inspector assignments take priority: WireChip fills only fields that are still null, and
        /// any text still null at refresh time is skipped.
        /// </summary>
        [Header("TMP Texts (assign on scene)")]
        [SerializeField] TMP_FontAsset _fontAsset;
        [SerializeField] TMP_Text _yearCaption;
        [SerializeField] TMP_Text _yearValue;
        [SerializeField] TMP_Text _weekCaption;
        [SerializeField] TMP_Text _weekValue;
        [SerializeField] TMP_Text _dayCaption;
        [SerializeField] TMP_Text _dayValue;
        /// <summary>
        /// Unlike the other captions, this one is rewritten every time the clock's phase label
        /// changes.
        /// </summary>
        [SerializeField] TMP_Text _phaseCaption;
        [SerializeField] TMP_Text _clockValue;
        [SerializeField] TMP_Text _moneyValue;
        [SerializeField] TMP_Text _prestigeValue;
        [SerializeField] TMP_Text _storageValue;

        /// <summary>
        /// When no prefab is set, SpawnGainPopup returns early and gain or loss events show
        /// nothing.
        /// </summary>
        [Header("Gain popups")]
        [SerializeField] ResourceGainPopupView _gainPopupPrefab;
        [Tooltip("Необязательно. По умолчанию всплывашка создаётся внутри текста денег.")]
        [SerializeField] RectTransform _moneyPopupRoot;
        [Tooltip("Необязательно. По умолчанию всплывашка создаётся внутри текста понтов.")]
        [SerializeField] RectTransform _prestigePopupRoot;

        /// <summary>
        /// Read only by EnsureReady, which runs once from Awake, so turning this on later has no
        /// effect.
        /// </summary>
        [Header("Options")]
        [Tooltip("Если на сцене нет ResourceBar — создать один раз в Play/через Context Menu.")]
        [SerializeField] bool _buildIfMissing = true;
        /// <summary>
        /// Used only when BuildHierarchy creates the bar; a bar already in the scene keeps its own
        /// height.
        /// </summary>
        [SerializeField] float _barHeight = 58f;
        /// <summary>
        /// Applied to every chip that CreateStatChip makes, including chips added to a bar already
        /// in the scene.
        /// </summary>
        [SerializeField] float _chipHeight = 46f;

        /// <summary>
        /// Gate for LateUpdate; stays false only when no bar was found and building is disabled,
        /// which leaves the component idle for its lifetime.
        /// </summary>
        bool _built;
        /// <summary>
        /// Starting at int.MinValue makes the first comparison differ from any real clock value, so
        /// the first refresh writes the text.
        /// </summary>
        int _lastYear = int.MinValue;
        int _lastWeek = int.MinValue;
        int _lastDay = int.MinValue;
        /// <summary>
        /// Formatted-text caches start null, so the first non-null string counts as a change and is
        /// written.
        /// </summary>
        string _lastPhase;
        string _lastClock;
        string _lastMoney;
        string _lastPrestige;
        string _lastStorage;
        /// <summary>
        /// Records which instances the handlers are attached to, so they can be detached from the
        /// same objects when the manager's instance changes or on disable.
        /// </summary>
        Economy _boundEconomy;
        Prestige _boundPrestige;

        void Awake()
        {
            // Resolved before EnsureReady so the clock is known by the time LateUpdate first runs.
            if (_clock == null)
                _clock = WorldClock.Resolve();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            EnsureReady();
        }

        void LateUpdate()
        {
            // Nothing is refreshed or subscribed until EnsureReady has wired or built the texts.
            if (!_built)
                return;
            if (_clock == null)
                _clock = WorldClock.Resolve();
            if (_clock != null)
                RefreshClock(_clock);
            if (_gameManager == null)
                return;
            // Runs every frame but does work only when a reference has changed; after OnDisable
            // cleared the bound fields, this reattaches the handlers.
            BindGainEvents();
            if (_gameManager.Economy != null)
                RefreshMoney(_gameManager.Economy.Money);
            if (_gameManager.Prestige != null)
                RefreshPrestige(_gameManager.Prestige.Points);
            if (_gameManager.Storage != null)
                RefreshStorage(_gameManager.Storage);
        }

        void OnDisable()
        {
            UnbindGainEvents();
        }

        void BindGainEvents()
        {
            // The instances are compared by reference, so handlers move to a new Economy object
            // even if it equals the old one in value.
            Economy economy = _gameManager != null ? _gameManager.Economy : null;
            if (!ReferenceEquals(_boundEconomy, economy))
            {
                // Detaching from the previous instance first keeps a replaced Economy from firing
                // popups into this HUD.
                if (_boundEconomy != null)
                {
                    _boundEconomy.MoneyReceived -= OnMoneyReceived;
                    _boundEconomy.MoneySpent -= OnMoneySpent;
                }

                _boundEconomy = economy;

                if (_boundEconomy != null)
                {
                    _boundEconomy.MoneyReceived += OnMoneyReceived;
                    _boundEconomy.MoneySpent += OnMoneySpent;
                }
            }

            Prestige prestige = _gameManager != null ? _gameManager.Prestige : null;
            if (!ReferenceEquals(_boundPrestige, prestige))
            {
                if (_boundPrestige != null)
                {
                    _boundPrestige.PointsGained -= OnPrestigeGained;
                    _boundPrestige.PointsLost -= OnPrestigeLost;
                }

                _boundPrestige = prestige;

                if (_boundPrestige != null)
                {
                    _boundPrestige.PointsGained += OnPrestigeGained;
                    _boundPrestige.PointsLost += OnPrestigeLost;
                }
            }
        }

        void UnbindGainEvents()
        {
            // Clearing both references afterwards lets BindGainEvents treat the current instances
            // as new and subscribe again on re-enable.
            if (_boundEconomy != null)
            {
                _boundEconomy.MoneyReceived -= OnMoneyReceived;
                _boundEconomy.MoneySpent -= OnMoneySpent;
            }

            if (_boundPrestige != null)
            {
                _boundPrestige.PointsGained -= OnPrestigeGained;
                _boundPrestige.PointsLost -= OnPrestigeLost;
            }

            _boundEconomy = null;
            _boundPrestige = null;
        }

        void OnMoneyReceived(double amount)
        {
            // The format gives positives a plus sign, negatives a minus and zero a bare 0,
            // rounding to whole units, e.g. 12.6 gives "+13". Without a dedicated root, the popup
            // goes under the money value text.
            SpawnGainPopup($"{amount:+0;-0;0}", _moneyGainColor, _moneyPopupRoot != null ? _moneyPopupRoot : _moneyValue?.rectTransform);
        }

        void OnPrestigeGained(int amount)
        {
            SpawnGainPopup($"{amount:+0;-0;0}", _prestigeGainColor, _prestigePopupRoot != null ? _prestigePopupRoot : _prestigeValue?.rectTransform);
        }

        void OnMoneySpent(double amount)
        {
            // The amount is negated before formatting, so spending 40 shows "-40" in the spend
            // color.
            SpawnGainPopup($"{-amount:+0;-0;0}", _moneySpendColor, _moneyPopupRoot != null ? _moneyPopupRoot : _moneyValue?.rectTransform);
        }

        void OnPrestigeLost(int amount)
        {
            SpawnGainPopup($"{-amount:+0;-0;0}", _prestigeLossColor, _prestigePopupRoot != null ? _prestigePopupRoot : _prestigeValue?.rectTransform);
        }

        void SpawnGainPopup(string value, Color color, RectTransform parent)
        {
            // Without a prefab or parent there is nothing to spawn; when neither a popup root nor
            // a value text exists, no popup appears.
            if (_gainPopupPrefab == null || parent == null)
                return;

            // Passing false for worldPositionStays makes the popup take its local position
            // relative to the chip text rather than keep its prefab world position.
            ResourceGainPopupView popup = Instantiate(_gainPopupPrefab, parent, false);
            popup.Play(value, color);
        }

        void RefreshClock(WorldClock clock)
        {
            // Each calendar cache is updated only when its text exists, so a missing text never
            // blocks writes to the others.
            if (_yearValue != null && clock.Year != _lastYear)
            {
                _lastYear = clock.Year;
                _yearValue.text = clock.Year.ToString();
            }

            if (_weekValue != null && clock.WeekNumber != _lastWeek)
            {
                _lastWeek = clock.WeekNumber;
                _weekValue.text = clock.WeekNumber.ToString();
            }

            if (_dayValue != null && clock.DayOfWeek != _lastDay)
            {
                _lastDay = clock.DayOfWeek;
                _dayValue.text = clock.DayOfWeek.ToString();
            }

            // Phase and clock strings are formatted every frame, but assigning TMP text only on
            // change avoids rebuilding the mesh each frame.
            string phase = clock.FormatPhaseLabel();
            if (_phaseCaption != null && phase != _lastPhase)
            {
                _lastPhase = phase;
                _phaseCaption.text = phase;
            }

            string clockText = clock.FormatClock();
            if (_clockValue != null && clockText != _lastClock)
            {
                _lastClock = clockText;
                _clockValue.text = clockText;
            }
        }

        void RefreshMoney(double money)
        {
            // "F0" rounds to a whole number, e.g. 1234.6 becomes "1235", so changes smaller than
            // the shown precision cause no write.
            string text = money.ToString("F0");
            if (text == _lastMoney)
                return;
            // Unlike RefreshClock, the cache is updated even when the text is missing.
            _lastMoney = text;
            if (_moneyValue != null)
                _moneyValue.text = text;
        }

        void RefreshPrestige(int points)
        {
            string text = points.ToString();
            if (text == _lastPrestige)
                return;
            _lastPrestige = text;
            if (_prestigeValue != null)
                _prestigeValue.text = text;
        }

        void RefreshStorage(Storage storage)
        {
            // Shows fill as count over capacity, e.g. 7 items in a 20-slot storage gives "7/20".
            string text = $"{storage.Count}/{storage.Capacity}";
            if (text == _lastStorage)
                return;
            _lastStorage = text;
            if (_storageValue != null)
                _storageValue.text = text;
        }

        void EnsureReady()
        {
            if (_built)
                return;

            if (_barRoot == null)
            {
                // Transform.Find with a plain name searches only direct children; the cast yields
                // null if the found child has no RectTransform.
                Transform existing = transform.Find("ResourceBar");
                if (existing != null)
                    _barRoot = existing as RectTransform;
            }

            if (_barRoot != null)
            {
                TryWireFromHierarchy();
                EnsureCalendarChips();
                EnsurePrestigeChip();
                // Since EnsureCalendarChips creates the year and week chips when they are missing,
                // this check passes whenever a bar was found.
                _built = _yearValue != null || _weekValue != null || _moneyValue != null;
                if (_built)
                    return;
            }

            // Reached only when no usable bar exists; with building disabled, _built stays false
            // and LateUpdate returns early every frame.
            if (_buildIfMissing)
            {
                BuildHierarchy();
                _built = true;
            }
        }

        /// <summary>Подключает TMP-тексты, если ResourceBar уже есть на сцене.</summary>
        void TryWireFromHierarchy()
        {
            if (_barRoot == null)
                return;

            // Chip names are "Chip_" plus the caption given at creation, matching what
            // CreateStatChip produces; the year and week captions are then reset to fixed strings.
            WireChip("Chip_ГОД", ref _yearCaption, ref _yearValue);
            if (_yearCaption != null) _yearCaption.text = "ГОД";

            WireChip("Chip_НЕДЕЛЯ", ref _weekCaption, ref _weekValue);
            if (_weekCaption != null) _weekCaption.text = "НЕДЕЛЯ";

            WireChip("Chip_ДЕНЬ", ref _dayCaption, ref _dayValue);

            // The phase chip is named after whatever caption it had when created, so it is found
            // as the first "Chip_" child whose name is not one of the fixed resource or calendar
            // chips.
            if (_phaseCaption == null || _clockValue == null)
            {
                for (int i = 0; i < _barRoot.childCount; i++)
                {
                    Transform child = _barRoot.GetChild(i);
                    if (child == null || !child.name.StartsWith("Chip_"))
                        continue;
                    if (child.name is "Chip_ГОД" or "Chip_НЕДЕЛЯ" or "Chip_ДЕНЬГИ" or "Chip_ДЕНЬ" or "Chip_ПОНТЫ" or "Chip_СКЛАД" or "Spacer")
                        continue;
                    WireChip(child.name, ref _phaseCaption, ref _clockValue);
                    break;
                }
            }

            // Only the value texts are kept for money, prestige and storage; their captions are
            // wired into locals and discarded.
            TMP_Text moneyCaption = null;
            WireChip("Chip_ДЕНЬГИ", ref moneyCaption, ref _moneyValue);
            TMP_Text prestigeCaption = null;
            WireChip("Chip_ПОНТЫ", ref prestigeCaption, ref _prestigeValue);
            TMP_Text storageCaption = null;
            WireChip("Chip_СКЛАД", ref storageCaption, ref _storageValue);
        }

        /// <summary>Дополнить уже собранную scene-панель календарём, если там ещё только час/деньги.</summary>
        void EnsureCalendarChips()
        {
            if (_barRoot == null)
                return;

            if (_yearValue == null)
            {
                // A new chip is appended at the end, so it is moved to index 0 to put it first.
                CreateStatChip(_barRoot, "ГОД", "1818", 78f, true, out _yearCaption, out _yearValue);
                if (_yearValue != null)
                    _yearValue.transform.parent.SetSiblingIndex(0);
            }

            if (_weekValue == null)
            {
                Transform yearChip = _barRoot.Find("Chip_ГОД");
                // The week chip goes right after the year chip, e.g. a year chip at index 0 puts
                // the week chip at index 1; without a year chip it goes first.
                int insertAfter = yearChip != null ? yearChip.GetSiblingIndex() + 1 : 0;
                CreateStatChip(_barRoot, "НЕДЕЛЯ", "1", 86f, true, out _weekCaption, out _weekValue);
                if (_weekValue != null)
                    _weekValue.transform.parent.SetSiblingIndex(insertAfter);
            }

            float needWidth = 920f;
            float curWidth = _barRoot.sizeDelta.x;
            // Only a positive width below 920 is widened, e.g. 700 becomes 920, while 0 or a wider
            // bar is left unchanged.
            if (curWidth > 0f && curWidth < needWidth)
                _barRoot.sizeDelta = new Vector2(needWidth, _barRoot.sizeDelta.y);
        }

        /// <summary>Добавить чип понтов, если на сцене уже была старая панель.</summary>
        void EnsurePrestigeChip()
        {
            if (_barRoot == null || _prestigeValue != null)
                return;

            Transform moneyChip = _barRoot.Find("Chip_ДЕНЬГИ");
            // The chip is placed right after the money chip; without one, the index equals the
            // child count and the new chip stays last.
            int insertAfter = moneyChip != null ? moneyChip.GetSiblingIndex() + 1 : _barRoot.childCount;

            CreateStatChip(_barRoot, "ПОНТЫ", "—", 88f, false, out _, out _prestigeValue);
            if (_prestigeValue != null)
                _prestigeValue.transform.parent.SetSiblingIndex(insertAfter);

            float needWidth = 920f;
            float curWidth = _barRoot.sizeDelta.x;
            if (curWidth > 0f && curWidth < needWidth)
                _barRoot.sizeDelta = new Vector2(needWidth, _barRoot.sizeDelta.y);
        }

        void WireChip(string chipName, ref TMP_Text caption, ref TMP_Text value)
        {
            if (_barRoot == null)
                return;
            Transform chip = _barRoot.Find(chipName);
            if (chip == null)
                return;
            // Only empty references are filled, and a chip missing its Caption or Value child
            // leaves that reference null.
            if (caption == null)
                caption = chip.Find("Caption")?.GetComponent<TMP_Text>();
            if (value == null)
                value = chip.Find("Value")?.GetComponent<TMP_Text>();
        }

        void BuildHierarchy()
        {
            RectTransform root = GetComponent<RectTransform>();
            // Adding a RectTransform lets the generated bar be laid out as a UI child of this
            // object.
            if (root == null)
                root = gameObject.AddComponent<RectTransform>();

            _barRoot = CreateChild("ResourceBar", root);
            // Anchored and pivoted at the top center, the bar hangs 12 units below the parent's
            // top edge at a fixed 920 width.
            _barRoot.anchorMin = new Vector2(0.5f, 1f);
            _barRoot.anchorMax = new Vector2(0.5f, 1f);
            _barRoot.pivot = new Vector2(0.5f, 1f);
            _barRoot.anchoredPosition = new Vector2(0f, -12f);
            _barRoot.sizeDelta = new Vector2(920f, _barHeight);

            Image barBg = _barRoot.gameObject.AddComponent<Image>();
            barBg.color = BarBg;
            // Bar, chip and label graphics all have raycastTarget off, so the HUD does not capture
            // pointer input.
            barBg.raycastTarget = false;

            RectTransform accent = CreateChild("AccentLine", _barRoot);
            accent.anchorMin = new Vector2(0f, 1f);
            accent.anchorMax = new Vector2(1f, 1f);
            accent.pivot = new Vector2(0.5f, 1f);
            accent.anchoredPosition = Vector2.zero;
            accent.sizeDelta = new Vector2(0f, 3f);
            Image accentImg = accent.gameObject.AddComponent<Image>();
            accentImg.color = Accent;
            accentImg.raycastTarget = false;

            // The horizontal group controls chip heights but not widths, and its children follow
            // sibling order, so the creation order below is the display order.
            HorizontalLayoutGroup layout = _barRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 8, 6);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = false;
            layout.childForceExpandHeight = true;
            layout.childForceExpandWidth = false;

            // The year and week chips are created with dark styling; the remaining chips use the
            // light palette.
            CreateStatChip(_barRoot, "ГОД", "1818", 78f, true, out _yearCaption, out _yearValue);
            CreateStatChip(_barRoot, "НЕДЕЛЯ", "1", 86f, true, out _weekCaption, out _weekValue);
            CreateStatChip(_barRoot, "ДЕНЬ", "1", 72f, false, out _dayCaption, out _dayValue);
            CreateStatChip(_barRoot, "УТРО", "06", 90f, false, out _phaseCaption, out _clockValue);

            // A fixed gap separates the calendar chips from the resource chips.
            CreateSpacer(_barRoot, 10f);

            CreateStatChip(_barRoot, "ДЕНЬГИ", "—", 108f, false, out _, out _moneyValue);
            CreateStatChip(_barRoot, "ПОНТЫ", "—", 88f, false, out _, out _prestigeValue);
            CreateStatChip(_barRoot, "СКЛАД", "—/—", 100f, false, out _, out _storageValue);

            // These values are made larger than the 16 used by CreateLabel for other values.
            if (_clockValue != null)
                _clockValue.fontSize = 18f;
            if (_yearValue != null)
                _yearValue.fontSize = 18f;
            if (_weekValue != null)
                _weekValue.fontSize = 18f;
        }

        void CreateSpacer(RectTransform parent, float width)
        {
            GameObject go = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            go.layer = 5;
            go.transform.SetParent(parent, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            // A zero flexible width keeps the spacer from absorbing extra space in the layout.
            le.flexibleWidth = 0f;
        }

        void CreateStatChip(RectTransform parent, string caption, string value, float width, bool dark, out TMP_Text captionText, out TMP_Text valueText)
        {
            Color bg = dark ? ChipBgDark : ChipBg;
            Color captionC = dark ? CaptionOnDark : CaptionColor;
            Color valueC = dark ? ValueOnDark : ValueColor;

            // The chip's name embeds its caption, which is how TryWireFromHierarchy and the Ensure
            // methods find chips again.
            GameObject chip = new GameObject(
                "Chip_" + caption,
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));

            chip.layer = 5;
            chip.transform.SetParent(parent, false);

            Image bgImage = chip.GetComponent<Image>();
            bgImage.color = bg;
            bgImage.raycastTarget = false;

            LayoutElement le = chip.GetComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            le.minHeight = _chipHeight;
            le.preferredHeight = _chipHeight;

            // Caption and value stack vertically, each stretched to the chip's inner width.
            VerticalLayoutGroup vl = chip.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(8, 8, 4, 4);
            vl.spacing = 0f;
            vl.childAlignment = TextAnchor.MiddleCenter;
            vl.childControlHeight = true;
            vl.childControlWidth = true;
            vl.childForceExpandHeight = false;
            vl.childForceExpandWidth = true;

            captionText = CreateLabel(chip.transform, "Caption", caption, 10, FontStyles.Bold, captionC);
            LayoutElement capLe = captionText.gameObject.AddComponent<LayoutElement>();
            capLe.preferredHeight = 14f;
            capLe.minHeight = 12f;

            valueText = CreateLabel(chip.transform, "Value", value, 16, FontStyles.Bold, valueC);
            LayoutElement valLe = valueText.gameObject.AddComponent<LayoutElement>();
            valLe.preferredHeight = 22f;
            valLe.minHeight = 18f;
            // Value text may spill past the chip instead of being cut off, while captions keep the
            // Truncate mode set by CreateLabel.
            valueText.overflowMode = TextOverflowModes.Overflow;
        }

        TMP_Text CreateLabel(Transform parent, string name, string value, int size, FontStyles style, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.layer = 5;
            go.transform.SetParent(parent, false);

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            // Without an assigned font asset, the label keeps TextMeshPro's default font.
            if (_fontAsset != null)
                text.font = _fontAsset;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAlignmentOptions.Center;
            text.color = color;
            text.text = value;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Truncate;
            return text;
        }

        static RectTransform CreateChild(string name, RectTransform parent)
        {
            // Shared by BuildHierarchy for the bar and its accent line; SetParent with false keeps
            // the new rect's local values.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }
    }
}
