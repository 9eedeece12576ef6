/*
 * Runs the mutagen slot-machine panel: a row of reels filled from the unlocked mutagens, a result
 * line, and a strip of chips for every configured mutagen. BeginSpin rolls the cells, animates the
 * reels on tweens keyed by _spinKey, and passes the cells to LabMutationSlotsResolver. The result
 * is a plain win, a random tie-break, or a jackpot in which the player picks any unlocked chip
 * within a time limit. Every branch ends in Finish, which clears IsBusy and runs the stored
 * callback once. Outside a spin, the chips buy locked mutagens through the unlock registry.
 */
using System;
using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;
using Random = UnityEngine.Random;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Слот-машина мутагенов: барабаны из открытых мутагенов, исход по
    /// <see cref="LabMutationSlotsResolver"/>. Спин идёт на твинах (TweenRunner), поэтому не
    /// прерывается, если канвас лаборатории закрыли.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationSlotsMachine : MonoBehaviour
    {
        /// <summary>
        /// Sorting order for the overlay canvas that LabPanelUi.ResolveHost returns.
        /// </summary>
        private const int OverlaySortingOrder = 110;

        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabMutagenUnlockRegistry _mutagenUnlock;
        [SerializeField] private LabMutationConfig _config;
        [SerializeField] private LabResearchToast _toast;

        [Header("Reels")]
        [Tooltip("Число барабанов. При 5 джекпот (все разные) возможен только со всеми пятью мутагенами.")]
        [SerializeField, Min(1)] private int _reelCount = 5;
        [Tooltip("Пауза с выпавшим результатом перед передачей его в производство (реальные секунды).")]
        [SerializeField, Min(0f)] private float _resultHoldSeconds = 0.8f;
        [Tooltip("Сколько ждать выбора игрока при джекпоте; потом берётся первый барабан.")]
        [SerializeField, Min(1f)] private float _jackpotChoiceSeconds = 15f;

        [Header("Layout")]
        [SerializeField] private float _reelSize = 96f;
        [SerializeField] private float _reelSpacing = 12f;
        [SerializeField] private float _openDuration = 0.35f;

        private RectTransform _root;
        private CanvasGroup _rootGroup;
        private CanvasGroup _reelsGroup;
        private RectTransform _strip;
        private Text _resultText;
        private Image[] _reelIcons = Array.Empty<Image>();
        private Text[] _reelLabels = Array.Empty<Text>();
        private Image[] _reelFrames = Array.Empty<Image>();
        /// <summary>
        /// One chip per config entry, in config order, rebuilt by RebuildStrip.
        /// </summary>
        private readonly List<MutagenChip> _chips = new List<MutagenChip>();

        /// <summary>
        /// Every spin-phase tween (reels, tie-break, jackpot wait, result hold) uses this target,
        /// so one Kill stops whichever phase is running.
        /// </summary>
        private readonly object _spinKey = new object();
        /// <summary>
        /// The unlocked mutagens gathered at spin start. Cells are rolled from this list, and its
        /// order is the order the reels step through.
        /// </summary>
        private readonly List<MutagenId> _symbols = new List<MutagenId>(5);
        /// <summary>
        /// The rolled mutagen for each reel, decided before any animation.
        /// </summary>
        private MutagenId[] _cells = Array.Empty<MutagenId>();
        /// <summary>
        /// Held from BeginSpin until Finish. Finish clears it before invoking, so it fires at most
        /// once per spin.
        /// </summary>
        private Action<MutagenId, bool> _onResolved;
        /// <summary>
        /// True from a jackpot outcome until it resolves. While set, unlocked chips are gold and
        /// clickable, and the reels block clicks.
        /// </summary>
        private bool _awaitingJackpotChoice;
        private bool _clickThrough;
        /// <summary>
        /// Stops OnEnable from adding the Unlocked handler twice.
        /// </summary>
        private bool _subscribed;

        private sealed class MutagenChip
        {
            public MutagenId Id;
            public Image Background;
            public Image Icon;
            public Text Label;
            public Button Button;
        }

        /// <summary>
        /// True from BeginSpin until Finish; it blocks new spins, ResetVisual and chip purchases.
        /// </summary>
        public bool IsBusy { get; private set; }

        private bool IsShown => _root != null && _root.gameObject.activeSelf;

        private void Awake()
        {
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            ResolveData();
        }

        private void OnEnable()
        {
            ResolveData();
            if (!_subscribed && _mutagenUnlock != null)
            {
                _mutagenUnlock.Unlocked += OnMutagenUnlocked;
                _subscribed = true;
            }
        }

        private void OnDisable()
        {
            // The flag is cleared even when the registry has gone, so the next OnEnable subscribes
            // again.
            if (_subscribed && _mutagenUnlock != null)
                _mutagenUnlock.Unlocked -= OnMutagenUnlocked;
            _subscribed = false;
        }

        private void OnDestroy()
        {
            // A destroyed machine drops its spin; the callback is never raised after this.
            DOTween.Kill(_spinKey);
            if (_rootGroup != null)
                DOTween.Kill(_rootGroup);
        }

        private void LateUpdate()
        {
            // The panel follows the lab screen; a running spin keeps going unseen.
            if (IsShown && (_mutation == null || !_mutation.IsLabUiActive))
                HidePanel();
        }

        /// <summary>
        /// Click-through lets clicks pass the reels to the flasks behind; the mutagen strip stays
        /// clickable, and a jackpot choice always takes clicks.
        /// </summary>
        public void SetUiClickThrough(bool clickThrough)
        {
            // Stored so the setting survives later ApplyClickThrough calls from jackpot start and
            // end.
            _clickThrough = clickThrough;
            ApplyClickThrough();
        }

        /// <summary>
        /// With rebuild the chips are recreated from the config, otherwise only their lock state,
        /// price and choice highlight are updated.
        /// </summary>
        public void RefreshMutagenStrip(bool rebuild)
        {
            ResolveData();
            EnsureBuilt();
            // The chips are built at least once even when no rebuild is asked for.
            if (rebuild || _chips.Count == 0)
                RebuildStrip();

            Prestige prestige = ResolvePrestige();
            for (int i = 0; i < _chips.Count; i++)
            {
                MutagenChip chip = _chips[i];
                bool unlocked = IsMutagenUnlocked(chip.Id);
                // With no registry the cost is 0, so a locked chip shows as closed and cannot be
                // bought.
                int cost = _mutagenUnlock != null ? _mutagenUnlock.GetUnlockCost(chip.Id) : 0;
                string name = _config != null ? _config.GetDisplayName(chip.Id) : chip.Id.ToString();

                if (unlocked)
                {
                    chip.Background.sprite = null;
                    // Outside a jackpot choice, unlocked chips are plain and not clickable; during
                    // one they turn gold and accept clicks.
                    chip.Background.color = _awaitingJackpotChoice ? UiChrome.TitleGold : UiChrome.CardBg;
                    chip.Label.text = name;
                    chip.Label.color = UiChrome.Ink;
                    chip.Button.interactable = _awaitingJackpotChoice;
                }
                else
                {
                    // Buying needs a positive cost and enough points. Example: cost 30 with 45
                    // points makes the chip accented and clickable unless a spin is running; with
                    // 20 points it is disabled.
                    bool affordable = cost > 0 && prestige != null && prestige.Points >= cost;
                    chip.Background.sprite = _config != null ? _config.LockedChipBackground : null;
                    chip.Background.color = affordable ? UiChrome.Accent : UiChrome.CardDisabled;
                    chip.Label.text = cost > 0 ? $"{name}\n{cost} ОП" : name + "\nзакрыт";
                    chip.Label.color = UiChrome.OnAccent;
                    chip.Button.interactable = affordable && !IsBusy;
                }

                if (chip.Icon != null)
                    chip.Icon.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
        }

        public void PlayOpenAnimation()
        {
            EnsureBuilt();
            ShowPanel();
            // Any earlier open tween is stopped, and the panel starts from alpha 0 at 90% scale.
            DOTween.Kill(_rootGroup);
            _rootGroup.alpha = 0f;
            _root.localScale = Vector3.one * 0.9f;
            DOTween.To(t =>
            {
                if (_root == null)
                    return;
                _rootGroup.alpha = Mathf.Clamp01(t);
                // LerpUnclamped lets OutBack push the scale slightly past 1 before settling, while
                // alpha is clamped to 0–1.
                _root.localScale = Vector3.LerpUnclamped(Vector3.one * 0.9f, Vector3.one, t);
            }, Mathf.Max(0.05f, _openDuration), Ease.OutBack, _rootGroup);
        }

        /// <summary>
        /// Empties the reels and the result line; ignored during a spin so a stray reset cannot
        /// wipe reels that are still turning.
        /// </summary>
        public void ResetVisual()
        {
            if (IsBusy || _root == null)
                return;

            for (int i = 0; i < _reelIcons.Length; i++)
                ShowEmptyReel(i);
            _resultText.text = "Дёрни рычаг";
            RefreshMutagenStrip(false);
        }

        /// <summary>
        /// Starts the reels for the monster; the callback gets the chosen mutagen and whether the
        /// roll was a jackpot. Refused while a spin is already running.
        /// </summary>
        public void BeginSpin(MonsterData monster, Action<MutagenId, bool> onResolved)
        {
            if (IsBusy)
                return;

            ResolveData();
            EnsureBuilt();
            CollectSymbols();
            IsBusy = true;
            _onResolved = onResolved;
            _awaitingJackpotChoice = false;

            // With nothing unlocked and no config the machine still answers, so the lab is never
            // left locked.
            if (_symbols.Count == 0)
            {
                // Finish runs at once, so the callback fires with Fire and no jackpot before
                // BeginSpin returns.
                Finish(MutagenId.Fire, false);
                return;
            }

            // Each cell is rolled on its own, so repeats are common. Example: with 3 unlocked
            // mutagens and 5 reels, the cells could be A, C, A, B, A.
            _cells = new MutagenId[Mathf.Max(1, _reelCount)];
            for (int i = 0; i < _cells.Length; i++)
                _cells[i] = _symbols[Random.Range(0, _symbols.Count)];

            string monsterName = monster == null ? string.Empty
                : string.IsNullOrWhiteSpace(monster.DisplayName) ? monster.name : monster.DisplayName;
            _resultText.text = string.IsNullOrEmpty(monsterName) ? "Мутация…" : "Мутация: " + monsterName + "…";
            RefreshMutagenStrip(false);

            float spin = _config != null ? _config.ReelSpinDurationSeconds : 0.55f;
            float stagger = _config != null ? _config.ReelStaggerSeconds : 0.18f;
            int cycles = _config != null ? _config.ReelSpinCycles : 8;
            // The last reel stops exactly when the tween ends. With the defaults and 5 reels the
            // total is 0.55 + 0.18 × 4 = 1.27 seconds.
            float total = spin + stagger * (_cells.Length - 1);
            // Captured by the tick lambda for this spin only, so each reel lands and punches once.
            bool[] landed = new bool[_cells.Length];

            DOTween.Kill(_spinKey);
            // The tween's 0–1 value is scaled to elapsed seconds, so each reel can compare it with
            // its own stop time.
            DOTween.To(t => TickReels(t * total, spin, stagger, cycles, landed), total, Ease.Linear, _spinKey)
                .OnComplete(OnReelsStopped);
        }

        /// <summary>
        /// Reel i stops at spin + i * stagger. Before that it steps through the symbols cycles
        /// times, counted so the last step lands on its rolled cell.
        /// </summary>
        private void TickReels(float elapsed, float spin, float stagger, int cycles, bool[] landed)
        {
            int count = _symbols.Count;
            for (int i = 0; i < _cells.Length && i < _reelIcons.Length; i++)
            {
                float stopAt = spin + stagger * i;
                if (elapsed >= stopAt)
                {
                    if (landed[i])
                        continue;
                    landed[i] = true;
                    ShowReel(i, _cells[i]);
                    // Plays once, on the tick in which the reel first reaches its stop time.
                    _reelFrames[i].transform.DOPunchScale(Vector3.one * 0.12f, 0.18f);
                    continue;
                }

                int finalIndex = _symbols.IndexOf(_cells[i]);
                // At the stop time, steps reaches cycles × count, a multiple of count, so the
                // shown symbol arrives at the rolled cell. Example: 3 symbols, 8 cycles, stopAt
                // 0.55, elapsed 0.275 gives floor(0.5 × 24) = 12 steps, or 4 full turns.
                int steps = Mathf.FloorToInt(elapsed / stopAt * cycles * count);
                ShowReel(i, _symbols[(finalIndex + steps) % count]);
            }
        }

        private void OnReelsStopped()
        {
            // Every reel is drawn with its cell, in case the last tick did not mark each reel as
            // landed.
            for (int i = 0; i < _cells.Length && i < _reelIcons.Length; i++)
                ShowReel(i, _cells[i]);

            // The cells were rolled from the unlocked mutagens, so their count decides whether a
            // jackpot is possible.
            LabMutationSlotsResolver.Outcome outcome = LabMutationSlotsResolver.Evaluate(_cells, _symbols.Count);
            switch (outcome.Kind)
            {
                case LabMutationSlotsResolver.OutcomeKind.TieBreakNeeded:
                    RunTieBreak(outcome.Primary, outcome.Secondary);
                    break;
                case LabMutationSlotsResolver.OutcomeKind.Jackpot:
                    BeginJackpotChoice(outcome.Primary);
                    break;
                // Any other outcome kind is treated as a single winner, Primary.
                default:
                    HighlightWinner(outcome.Primary);
                    _resultText.text = "Выпал мутаген: " + DisplayName(outcome.Primary);
                    HoldThenFinish(outcome.Primary, false);
                    break;
            }
        }

        /// <summary>
        /// Two mutagens share the top count: the result line flips between them and stops on a
        /// random one.
        /// </summary>
        private void RunTieBreak(MutagenId a, MutagenId b)
        {
            // Each of the two tied mutagens has an even chance.
            MutagenId winner = Random.value < 0.5f ? a : b;
            // An odd flip count makes the last step even, so the flipping starts and ends on the
            // winner.
            int flips = Mathf.Max(2, (_config != null ? _config.ReelSpinCycles : 8) * 2) | 1;
            MutagenId other = winner == a ? b : a;
            // Defaults to 1.1 seconds without a config, otherwise twice the reel spin time.
            float duration = _config != null ? _config.ReelSpinDurationSeconds * 2f : 1.1f;
            DOTween.To(t =>
            {
                // Clamped because t = 1 would otherwise give step = flips, an odd step that shows
                // the loser.
                int step = Mathf.Min(flips - 1, Mathf.FloorToInt(t * flips));
                MutagenId shown = step % 2 == 0 ? winner : other;
                _resultText.text = "Ничья! Решает удача: " + DisplayName(shown);
            }, duration, Ease.OutCubic, _spinKey).OnComplete(() =>
            {
                HighlightWinner(winner);
                _resultText.text = "Выпал мутаген: " + DisplayName(winner);
                HoldThenFinish(winner, false);
            });
        }

        private void BeginJackpotChoice(MutagenId fallback)
        {
            _awaitingJackpotChoice = true;
            _resultText.text = "ДЖЕКПОТ! Выбери любой мутаген";
            // With the choice flag set, the reels block clicks even in click-through mode.
            ApplyClickThrough();
            RefreshMutagenStrip(false);
            FmodAudioService.Resolve()?.PlayNoticeEvent();

            // Without a player at the screen the first reel's mutagen is taken, so a closed lab
            // never waits for good.
            DOTween.To(_ =>
            {
                // Checked on every tick, so closing the lab resolves at once. ResolveJackpot
                // ignores a second call from the completion callback or a chip click.
                if (_mutation == null || !_mutation.IsLabUiActive)
                    ResolveJackpot(fallback);
            }, _jackpotChoiceSeconds, Ease.Linear, _spinKey).OnComplete(() => ResolveJackpot(fallback));
        }

        private void ResolveJackpot(MutagenId mutagen)
        {
            // Stops a chip click and the timeout from both finishing the same jackpot.
            if (!_awaitingJackpotChoice)
                return;

            _awaitingJackpotChoice = false;
            HighlightWinner(mutagen);
            _resultText.text = "Джекпот: " + DisplayName(mutagen);
            ApplyClickThrough();
            Finish(mutagen, true);
        }

        private void HoldThenFinish(MutagenId mutagen, bool jackpot)
        {
            // An empty tween used as a timer on _spinKey, so Finish or OnDestroy can cancel the
            // hold.
            DOTween.To(_ => { }, Mathf.Max(0.01f, _resultHoldSeconds), Ease.Linear, _spinKey)
                .OnComplete(() => Finish(mutagen, jackpot));
        }

        /// <summary>
        /// IsBusy drops before the callback, because the callback may reset the lab and ask the
        /// lever whether a spin is still running.
        /// </summary>
        private void Finish(MutagenId mutagen, bool jackpot)
        {
            // Stops whatever spin tween is still running, such as the jackpot timer when a chip
            // click resolves early.
            DOTween.Kill(_spinKey);
            IsBusy = false;
            _awaitingJackpotChoice = false;
            Action<MutagenId, bool> callback = _onResolved;
            _onResolved = null;
            // Runs after IsBusy is cleared, so affordable locked chips become clickable again.
            RefreshMutagenStrip(false);
            callback?.Invoke(mutagen, jackpot);
        }

        private void OnChipClicked(MutagenId id)
        {
            if (_awaitingJackpotChoice)
            {
                if (IsMutagenUnlocked(id))
                    ResolveJackpot(id);
                return;
            }

            // Purchases need a registry, a locked mutagen and no spin in progress.
            if (_mutagenUnlock == null || IsMutagenUnlocked(id) || IsBusy)
                return;

            // Read before TryPurchase so the messages show the price.
            int cost = _mutagenUnlock.GetUnlockCost(id);
            if (!_mutagenUnlock.TryPurchase(id))
            {
                Notify(cost > 0 ? $"Не хватает ОП (нужно {cost})" : "Этот мутаген нельзя купить");
                return;
            }

            FmodAudioService.Resolve()?.PlayBuyItem();
            Notify($"Мутаген открыт: {DisplayName(id)} (−{cost} ОП)");
        }

        private void OnMutagenUnlocked(MutagenId id)
        {
            if (_root != null)
                RefreshMutagenStrip(false);
        }

        private void CollectSymbols()
        {
            if (_mutagenUnlock != null)
            {
                // With a registry, the unlocked set comes from it. Without one, config entries
                // flagged UnlockedAtStart are used, skipping duplicate ids.
                _mutagenUnlock.CollectUnlocked(_symbols);
                return;
            }

            _symbols.Clear();
            if (_config?.Mutagens == null)
                return;
            for (int i = 0; i < _config.Mutagens.Length; i++)
            {
                if (_config.Mutagens[i].UnlockedAtStart && !_symbols.Contains(_config.Mutagens[i].Id))
                    _symbols.Add(_config.Mutagens[i].Id);
            }
        }

        private bool IsMutagenUnlocked(MutagenId id)
        {
            if (_mutagenUnlock != null)
                return _mutagenUnlock.IsUnlocked(id);
            // Without a registry, a mutagen counts as unlocked only if the config has it and flags
            // it UnlockedAtStart.
            return _config != null && _config.TryGetMutagen(id, out LabMutationConfig.MutagenDef def) && def.UnlockedAtStart;
        }

        private void HighlightWinner(MutagenId winner)
        {
            for (int i = 0; i < _cells.Length && i < _reelFrames.Length; i++)
                _reelFrames[i].color = _cells[i] == winner ? UiChrome.TitleGold : UiChrome.CardBg;
        }

        private void ShowReel(int index, MutagenId id)
        {
            Sprite icon = null;
            if (_config != null && _config.TryGetMutagen(id, out LabMutationConfig.MutagenDef def))
                icon = def.Icon;

            // Resets the frame colour on each draw, which clears a previous highlight.
            _reelFrames[index].color = UiChrome.CardBg;
            _reelIcons[index].sprite = icon;
            _reelIcons[index].enabled = icon != null;
            // The name is shown only when the config has no icon for the mutagen.
            _reelLabels[index].text = icon != null ? string.Empty : DisplayName(id);
        }

        private void ShowEmptyReel(int index)
        {
            _reelFrames[index].color = UiChrome.CardBg;
            _reelIcons[index].sprite = null;
            _reelIcons[index].enabled = false;
            // The question mark marks a reel that has not spun.
            _reelLabels[index].text = "?";
        }

        private string DisplayName(MutagenId id)
        {
            return _config != null ? _config.GetDisplayName(id) : id.ToString();
        }

        private void ApplyClickThrough()
        {
            if (_reelsGroup == null)
                return;
            // Clicks pass through only when click-through is on and no jackpot choice is pending;
            // in every other case the reels block them.
            _reelsGroup.blocksRaycasts = !_clickThrough || _awaitingJackpotChoice;
        }

        private void ShowPanel()
        {
            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);
            _rootGroup.interactable = true;
            _rootGroup.blocksRaycasts = true;
        }

        private void HidePanel()
        {
            // Only the panel's own tween is stopped; spin tweens on _spinKey keep running and
            // Finish still fires while the panel is hidden.
            DOTween.Kill(_rootGroup);
            _rootGroup.alpha = 0f;
            _rootGroup.interactable = false;
            _rootGroup.blocksRaycasts = false;
            _root.gameObject.SetActive(false);
        }

        private void ResolveData()
        {
            if (_mutagenUnlock == null)
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            if (_config == null && _mutagenUnlock != null)
                _config = _mutagenUnlock.Config;
            if (_toast == null)
                _toast = FindFirstObjectByType<LabResearchToast>();
        }

        private Prestige ResolvePrestige()
        {
            // Searched on every strip refresh; with no GameManager, prestige is null and no locked
            // chip is affordable.
            GameManager gameManager = FindFirstObjectByType<GameManager>();
            return gameManager != null ? gameManager.Prestige : null;
        }

        private void Notify(string message)
        {
            _toast?.ShowMessage(message);
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_root != null)
                return;

            int reels = Mathf.Max(1, _reelCount);
            // Example: 5 reels of 96 with spacing 12 give 5 × 108 + 12 + 32 = 584, above the 560
            // minimum. The height is 96 + 150 = 246.
            float width = reels * (_reelSize + _reelSpacing) + _reelSpacing + 32f;
            RectTransform host = LabPanelUi.ResolveHost(this, "MutationSlotsCanvas", OverlaySortingOrder);
            _root = LabPanelUi.CreateChild("MutationSlotsPanel", host);
            _root.anchorMin = new Vector2(0.5f, 0f);
            _root.anchorMax = new Vector2(0.5f, 0f);
            _root.pivot = new Vector2(0.5f, 0f);
            _root.sizeDelta = new Vector2(Mathf.Max(560f, width), _reelSize + 150f);
            _root.anchoredPosition = new Vector2(0f, 24f);
            Image bg = _root.gameObject.AddComponent<Image>();
            bg.sprite = _config != null ? _config.PanelBackground : null;
            bg.color = bg.sprite != null ? Color.white : UiChrome.PanelBg;
            _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();

            if (_config != null && _config.PanelFrame != null)
            {
                RectTransform frame = LabPanelUi.CreateChild("Frame", _root);
                LabPanelUi.Stretch(frame);
                Image frameImage = frame.gameObject.AddComponent<Image>();
                frameImage.sprite = _config.PanelFrame;
                frameImage.raycastTarget = false;
            }

            RectTransform reelsRow = LabPanelUi.CreateChild("Reels", _root);
            reelsRow.anchorMin = new Vector2(0f, 1f);
            reelsRow.anchorMax = new Vector2(1f, 1f);
            reelsRow.pivot = new Vector2(0.5f, 1f);
            reelsRow.sizeDelta = new Vector2(0f, _reelSize + 44f);
            reelsRow.anchoredPosition = new Vector2(0f, -12f);
            _reelsGroup = reelsRow.gameObject.AddComponent<CanvasGroup>();

            _reelFrames = new Image[reels];
            _reelIcons = new Image[reels];
            _reelLabels = new Text[reels];
            // The reels are centred as a group. Example: 5 × 96 + 4 × 12 = 528, so reel i's left
            // edge is at -264 + i × 108.
            float rowWidth = reels * _reelSize + (reels - 1) * _reelSpacing;
            for (int i = 0; i < reels; i++)
            {
                RectTransform reel = LabPanelUi.CreateChild("Reel" + (i + 1), reelsRow);
                reel.anchorMin = new Vector2(0.5f, 1f);
                reel.anchorMax = new Vector2(0.5f, 1f);
                reel.pivot = new Vector2(0f, 1f);
                reel.sizeDelta = new Vector2(_reelSize, _reelSize);
                reel.anchoredPosition = new Vector2(-rowWidth * 0.5f + i * (_reelSize + _reelSpacing), 0f);
                Image frameImage = reel.gameObject.AddComponent<Image>();
                frameImage.sprite = _config != null ? _config.ReelEmptyFrame : null;
                frameImage.color = UiChrome.CardBg;
                _reelFrames[i] = frameImage;

                RectTransform iconRt = LabPanelUi.CreateChild("Icon", reel);
                LabPanelUi.Stretch(iconRt);
                // The icon is inset 10 units from each edge of its reel frame.
                iconRt.offsetMin = new Vector2(10f, 10f);
                iconRt.offsetMax = new Vector2(-10f, -10f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                _reelIcons[i] = icon;
                _reelLabels[i] = LabPanelUi.CreateText(reel, "Label", "?", 16, FontStyle.Bold,
                    TextAnchor.MiddleCenter, UiChrome.Ink);
                ShowEmptyReel(i);
            }

            _resultText = LabPanelUi.CreateText(reelsRow, "Result", "Дёрни рычаг", 18, FontStyle.Bold,
                TextAnchor.MiddleCenter, UiChrome.TitleGold);
            // The result line sits in the 44-unit band left under the reels in this row, 36 units
            // high with 12-unit side margins.
            _resultText.rectTransform.anchorMax = new Vector2(1f, 0f);
            _resultText.rectTransform.offsetMin = new Vector2(12f, 0f);
            _resultText.rectTransform.offsetMax = new Vector2(-12f, 36f);

            _strip = LabPanelUi.CreateChild("MutagenStrip", _root);
            _strip.anchorMin = new Vector2(0f, 0f);
            _strip.anchorMax = new Vector2(1f, 0f);
            _strip.pivot = new Vector2(0.5f, 0f);
            _strip.sizeDelta = new Vector2(-24f, 52f);
            _strip.anchoredPosition = new Vector2(0f, 12f);

            _rootGroup.alpha = 0f;
            // Built hidden at alpha 0; PlayOpenAnimation shows it.
            _root.gameObject.SetActive(false);
            // Applies the current click-through setting to the new reels group.
            ApplyClickThrough();
        }

        private void RebuildStrip()
        {
            // Unity's Destroy takes effect at the end of the frame. _chips is cleared at once, so
            // only the new chips are tracked.
            for (int i = _strip.childCount - 1; i >= 0; i--)
                Destroy(_strip.GetChild(i).gameObject);
            _chips.Clear();

            LabMutationConfig.MutagenDef[] defs = _config != null ? _config.Mutagens : null;
            if (defs == null || defs.Length == 0)
                return;

            float chipWidth = 104f;
            float spacing = 8f;
            // Example: 5 chips give 5 × 104 + 4 × 8 = 552, so chip i starts at -276 + i × 112.
            float rowWidth = defs.Length * chipWidth + (defs.Length - 1) * spacing;
            for (int i = 0; i < defs.Length; i++)
            {
                RectTransform chipRt = LabPanelUi.CreateChild("Mutagen_" + defs[i].Id, _strip);
                chipRt.anchorMin = new Vector2(0.5f, 0.5f);
                chipRt.anchorMax = new Vector2(0.5f, 0.5f);
                chipRt.pivot = new Vector2(0f, 0.5f);
                chipRt.sizeDelta = new Vector2(chipWidth, 48f);
                chipRt.anchoredPosition = new Vector2(-rowWidth * 0.5f + i * (chipWidth + spacing), 0f);

                MutagenChip chip = new MutagenChip { Id = defs[i].Id };
                chip.Background = chipRt.gameObject.AddComponent<Image>();
                chip.Button = chipRt.gameObject.AddComponent<Button>();
                chip.Button.targetGraphic = chip.Background;
                // Copied into a local so each listener keeps its own id instead of sharing the
                // loop variable.
                MutagenId id = defs[i].Id;
                chip.Button.onClick.AddListener(() => OnChipClicked(id));

                float textLeft = 6f;
                // FrameIcon is preferred; the reel Icon is the fallback.
                Sprite iconSprite = defs[i].FrameIcon != null ? defs[i].FrameIcon : defs[i].Icon;
                if (iconSprite != null)
                {
                    RectTransform iconRt = LabPanelUi.CreateChild("Icon", chipRt);
                    iconRt.anchorMin = new Vector2(0f, 0.5f);
                    iconRt.anchorMax = new Vector2(0f, 0.5f);
                    iconRt.pivot = new Vector2(0f, 0.5f);
                    iconRt.sizeDelta = new Vector2(36f, 36f);
                    iconRt.anchoredPosition = new Vector2(4f, 0f);
                    chip.Icon = iconRt.gameObject.AddComponent<Image>();
                    chip.Icon.sprite = iconSprite;
                    chip.Icon.preserveAspect = true;
                    chip.Icon.raycastTarget = false;
                    // The label starts after the icon: a 4-unit offset plus 36 of icon plus 2 of
                    // gap.
                    textLeft = 42f;
                }

                chip.Label = LabPanelUi.CreateText(chipRt, "Label", string.Empty, 13, FontStyle.Bold,
                    TextAnchor.MiddleCenter, UiChrome.Ink);
                chip.Label.rectTransform.offsetMin = new Vector2(textLeft, 2f);
                chip.Label.rectTransform.offsetMax = new Vector2(-4f, -2f);
                _chips.Add(chip);
            }
        }
    }
}
