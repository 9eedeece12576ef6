/*
 * Runs one mutation cycle after a spin. HandleSpinResult rejects null, busy, already researched
 * and uncatalogued pairs, then starts a coroutine that adds the WorldClock game-time delta to an
 * elapsed counter and fills a progress slider. At full progress the result goes into the
 * warehouse. If that fails, it is held as a pending delivery and retried on a real-time poll in
 * Update and on each warehouse StockChanged event. A delivered result marks the pair researched,
 * unlocks the monster and the mutagen's capsule, clears both active and pending fields, and calls
 * ResetAfterCycle on the mutation controller. Phase, ActiveBase, ActiveMutagen, ActiveResult and
 * the duration properties expose the same values that TryRestoreState accepts.
 */
using System.Collections;
using Landenia;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Прогресс мутации в лаборатории: вид/условия считаются сразу при спине (<see cref="LabMutationCatalog"/>),
    /// цикл прогресса — на сцене, в игровом времени.
    /// Пока <see cref="Phase"/> = Researching, UI блокирует новый цикл и смену колб.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationProductionController : MonoBehaviour
    {
        /// <summary>
        /// Update clamps this to at least 0.1 and counts it with Time.deltaTime, not with the
        /// WorldClock delta that drives research progress.
        /// </summary>
        [SerializeField]
        [Tooltip("Пока результат ждёт место на складе — как часто проверять. Реальные секунды, не игровые.")]
        private float _pendingWarehousePollSeconds = 0.75f;

        [SerializeField]
        private LabMutationController _mutation;
        [SerializeField]
        private LabMutationCatalog _catalog;
        [SerializeField]
        private LabMutationConfig _config;
        [SerializeField]
        private LabMutationResearchRegistry _research;
        [SerializeField]
        private LabMonsterUnlockRegistry _unlockRegistry;
        [SerializeField]
        private LabCapsuleUnlockRegistry _capsuleUnlock;
        [SerializeField]
        private LabMutagenUnlockRegistry _mutagenUnlock;
        [SerializeField]
        private LabMonsterWarehouse _warehouse;
        [SerializeField]
        private LabResearchToast _toast;
        [SerializeField]
        private Slider _progressSlider;
        [SerializeField]
        private GameManager _gameManager;

        /// <summary>
        /// Handle of the RunResearch coroutine, kept so that a leftover run can be stopped before a
        /// new one starts and so that aborts can stop it.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// Non-null only while a finished result waits for warehouse space. It alone makes Phase
        /// report PendingWarehouseDelivery, enables polling in Update, and makes IsBusy true even
        /// though IsRunning is false.
        /// </summary>
        private MonsterData _pendingResult;
        /// <summary>
        /// When set, ActiveBase, ActiveMutagen and CompleteResearchSuccess use this and
        /// _pendingMutagen in place of the active fields.
        /// </summary>
        private MonsterData _pendingBase;
        private MutagenId _pendingMutagen;
        private MonsterData _activeBase;
        private MutagenId _activeMutagen;
        private MonsterData _activeResult;
        /// <summary>
        /// Duration and elapsed time are in game seconds. HandleSpinResult clamps the duration to
        /// at least 0.01, and RunResearch advances the elapsed value.
        /// </summary>
        private float _researchDuration;
        private float _researchElapsedSeconds;
        private float _pendingPollTimer;
        /// <summary>
        /// Guards the StockChanged handler so that repeated EnsureWarehouseSubscription calls add
        /// it only once.
        /// </summary>
        private bool _warehouseSubscribed;

        /// <summary>Идёт фоновый прогресс мутации.</summary>
        public bool IsRunning { get; private set; }

        /// <summary>Фаза мутаций для сценового руководителя и будущих Canvas-подсказок.</summary>
        public LabMutationPhase Phase
        {
            // The pending check comes first because a pending delivery has IsRunning false and
            // would otherwise read as Idle.
            get
            {
                if (_pendingResult != null)
                {
                    return LabMutationPhase.PendingWarehouseDelivery;
                }

                if (!IsRunning)
                {
                    return LabMutationPhase.Idle;
                }

                // This covers the frame after the elapsed time reaches the duration, before the
                // coroutine has tried delivery. For example, with a duration of 10 and elapsed at
                // 10.2 while IsRunning is still true, the phase already reads as
                // PendingWarehouseDelivery.
                if (_activeResult != null && _researchDuration > 0f && _researchElapsedSeconds >= _researchDuration)
                {
                    return LabMutationPhase.PendingWarehouseDelivery;
                }

                return LabMutationPhase.Researching;
            }
        }

        /// <summary>Базовый монстр текущего цикла, в том числе ожидающего места на складе.</summary>
        public MonsterData ActiveBase => _pendingBase != null ? _pendingBase : _activeBase;

        /// <summary>Мутаген текущего цикла, в том числе ожидающего места на складе.</summary>
        public MutagenId ActiveMutagen => _pendingBase != null ? _pendingMutagen : _activeMutagen;

        /// <summary>
        /// A pending result takes priority over the active one, so callers see the finished monster
        /// while it waits for space.
        /// </summary>
        public MonsterData ActiveResult => _pendingResult != null ? _pendingResult : _activeResult;
        public float ResearchDurationSeconds => _researchDuration;

        /// <summary>
        /// Returns the unclamped remainder only during Researching. For example, a duration of 30
        /// with 12 elapsed gives 18, and every other phase gives 0.
        /// </summary>
        public float RemainingResearchSeconds
        {
            get
            {
                if (Phase != LabMutationPhase.Researching)
                {
                    return 0f;
                }

                return Mathf.Max(0f, _researchDuration - _researchElapsedSeconds);
            }
        }

        /// <summary>Результат готов, но ждёт свободного места на складе.</summary>
        public bool HasPendingWarehouseDelivery => _pendingResult != null;

        /// <summary>Любой этап мутации блокирует новый цикл и смену колб, включая ожидание склада.</summary>
        public bool IsBusy => IsRunning || HasPendingWarehouseDelivery;

        /// <summary>
        /// Fills each unassigned reference with the first matching object in the scene. Awake calls
        /// it too, so the same fallback applies at runtime.
        /// </summary>
        private void OnValidate()
        {
            if (_mutation == null)
            {
                _mutation = FindFirstObjectByType<LabMutationController>();
            }

            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }

            if (_research == null)
            {
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            }

            if (_unlockRegistry == null)
            {
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }

            if (_capsuleUnlock == null)
            {
                _capsuleUnlock = FindFirstObjectByType<LabCapsuleUnlockRegistry>();
            }

            if (_mutagenUnlock == null)
            {
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            }

            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_toast == null)
            {
                _toast = FindFirstObjectByType<LabResearchToast>();
            }

            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            // The config is taken last because it comes from _mutagenUnlock, which may have been
            // found only just above.
            if (_config == null && _mutagenUnlock != null)
            {
                _config = _mutagenUnlock.Config;
            }
        }

        private void Awake()
        {
            OnValidate();
            // The slider stays hidden until a cycle or a restored phase shows it.
            SetProgressVisible(false);
        }

        private void OnEnable()
        {
            EnsureWarehouseSubscription();
            // A pending result may already exist from before disabling or from a restore, so
            // delivery is tried as soon as the subscription is in place.
            TryFlushPendingWarehouseDelivery();
        }

        private void OnDisable()
        {
            // A running cycle is aborted and its progress is lost. A pending result is kept,
            // because AbortRunningResearch does not touch the pending fields.
            UnsubscribeWarehouse();
            if (IsRunning)
            {
                AbortRunningResearch();
            }
        }

        private void Update()
        {
            if (_pendingResult == null)
            {
                return;
            }

            // With the default of 0.75, a delivery is retried roughly every 0.75 seconds of frame
            // time. Smaller settings are raised to 0.1.
            float pollSeconds = Mathf.Max(0.1f, _pendingWarehousePollSeconds);
            _pendingPollTimer += Time.deltaTime;
            if (_pendingPollTimer < pollSeconds)
            {
                return;
            }

            _pendingPollTimer = 0f;
            TryFlushPendingWarehouseDelivery();
        }

        /// <summary>Вызывается из <see cref="LabMutationController"/> после последнего спина.</summary>
        public void HandleSpinResult(MonsterData baseMonster, MutagenId mutagen)
        {
            // An empty spin starts no research and only resets the mutation controller's cycle.
            if (baseMonster == null)
            {
                _mutation?.ResetAfterCycle();
                return;
            }

            // A second spin while a cycle runs or awaits delivery is ignored without resetting
            // anything.
            if (IsBusy)
            {
                return;
            }

            if (_research == null)
            {
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            }

            // A pair that is already researched pays prestige compensation in place of a new
            // research run.
            if (_research != null && _research.IsResearched(baseMonster, mutagen))
            {
                GrantDuplicateCompensation(mutagen);
                _mutation?.ResetAfterCycle();
                return;
            }

            // The spin fails when there is no catalog, no mapping for the pair, or a null mapped
            // result. The player sees a toast naming both inputs, and the cycle is reset.
            if (_catalog == null || !_catalog.TryGetResult(baseMonster, mutagen, out MonsterData resultMonster) ||
                resultMonster == null)
            {
                string mutagenName = _config != null ? _config.GetDisplayName(mutagen) : mutagen.ToString();
                string baseName = string.IsNullOrWhiteSpace(baseMonster.DisplayName)
                    ? baseMonster.name
                    : baseMonster.DisplayName;
                Notify("Неудачная мутация: " + baseName + " + " + mutagenName + " — этот вид недоступен");
                Debug.LogWarning(
                    $"[Mutation] Нет ResultMonster для {baseMonster.name} + {mutagen}",
                    this);
                _mutation?.ResetAfterCycle();
                return;
            }

            float researchDuration = _catalog.GetResearchDurationSeconds(baseMonster, mutagen);
            _activeBase = baseMonster;
            _activeMutagen = mutagen;
            _activeResult = resultMonster;
            // The 0.01 floor keeps the division in RunResearch off zero and keeps the duration
            // above zero for Phase's completion check.
            _researchDuration = Mathf.Max(0.01f, researchDuration);
            _researchElapsedSeconds = 0f;
            IsRunning = true;

            // Any earlier coroutine is stopped, so that two runs never advance the same elapsed
            // counter.
            if (_routine != null)
            {
                StopCoroutine(_routine);
            }

            FmodAudioService.Resolve()?.PlayMutationStart();

            _routine = StartCoroutine(RunResearch(resultMonster));
        }

        /// <summary>Восстанавливает только совместимую фазу; несовместимое состояние очищается как одна транзакция.</summary>
        public bool TryRestoreState(LabMutationPhase phase, MonsterData baseMonster, MutagenId mutagen,
            MonsterData result, float researchDurationSeconds, float remainingResearchSeconds)
        {
            // An undefined phase value is rejected before anything is cleared, so the current
            // state survives that one failure.
            if (!System.Enum.IsDefined(typeof(LabMutationPhase), phase))
            {
                return false;
            }

            // From here on, every failed return leaves the controller fully cleared.
            ClearStateForRestore();
            if (phase == LabMutationPhase.Idle)
            {
                _mutation?.ResetAfterCycle();
                return true;
            }

            if (baseMonster == null || result == null ||
                !System.Enum.IsDefined(typeof(MutagenId), mutagen) ||
                float.IsNaN(researchDurationSeconds) || float.IsInfinity(researchDurationSeconds) ||
                researchDurationSeconds <= 0f)
            {
                return false;
            }

            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }
            // The saved result must still equal the catalog's current mapping for the pair.
            // Otherwise the restore is refused.
            if (_catalog == null || !_catalog.TryGetResult(baseMonster, mutagen, out MonsterData expected) ||
                expected != result)
            {
                return false;
            }

            _activeBase = baseMonster;
            _activeMutagen = mutagen;
            _activeResult = result;
            _researchDuration = researchDurationSeconds;
            _researchElapsedSeconds = 0f;
            EnsureWarehouseSubscription();
            // Editing stays locked for both restored phases, matching a cycle started by a spin.
            _mutation?.LockEditing();

            switch (phase)
            {
                case LabMutationPhase.Researching:
                    // The remaining time must lie in (0, duration]. A remainder of exactly 0 is
                    // refused here rather than being treated as finished.
                    if (float.IsNaN(remainingResearchSeconds) || float.IsInfinity(remainingResearchSeconds) ||
                        remainingResearchSeconds <= 0f || remainingResearchSeconds > researchDurationSeconds)
                    {
                        // Editing was locked above, so a rejected restore unlocks it again.
                        ClearStateForRestore();
                        _mutation?.ResetAfterCycle();
                        return false;
                    }
                    // For example, a duration of 60 with 45 remaining gives 15 elapsed, so
                    // RunResearch starts the slider at 0.25.
                    _researchElapsedSeconds = researchDurationSeconds - remainingResearchSeconds;
                    IsRunning = true;
                    _routine = StartCoroutine(RunResearch(result));
                    return true;
                case LabMutationPhase.PendingWarehouseDelivery:
                    // No delivery is attempted here. The Update poll, a StockChanged event or
                    // OnEnable performs it later.
                    _pendingResult = result;
                    _pendingBase = baseMonster;
                    _pendingMutagen = mutagen;
                    _pendingPollTimer = 0f;
                    IsRunning = false;
                    if (_progressSlider != null)
                    {
                        _progressSlider.value = 1f;
                    }
                    SetProgressVisible(true);
                    return true;
                // This is reached for defined phases other than the three handled above, such as
                // any additional enum members.
                default:
                    ClearStateForRestore();
                    _mutation?.ResetAfterCycle();
                    return false;
            }
        }

        private void GrantDuplicateCompensation(MutagenId mutagen)
        {
            // Without a config the bonus is 25. A zero or negative bonus grants nothing, but the
            // toast still shows the number.
            int bonus = _config != null ? _config.DuplicateResultPrestigeReward : 25;

            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            if (_gameManager?.Prestige != null && bonus > 0)
            {
                _gameManager.Prestige.Gain(bonus);
            }

            string mutagenName = _config != null ? _config.GetDisplayName(mutagen) : mutagen.ToString();
            Notify($"Уже изучено ({mutagenName}). Компенсация: +{bonus} ОП");
            Debug.Log($"[Mutation] Дубль {mutagenName}, +{bonus} ОП", this);
        }

        /// <summary>
        /// Progress starts from the current elapsed value, so a restored run resumes where it
        /// stopped. If WorldClock.Instance is missing, each frame adds 0 and the loop waits.
        /// </summary>
        private IEnumerator RunResearch(MonsterData result)
        {
            float duration = Mathf.Max(0.01f, _researchDuration);

            SetProgressVisible(true);
            if (_progressSlider != null)
            {
                // The slider is set before the first yield, so it never flashes an empty bar on a
                // resumed run.
                _progressSlider.value = Mathf.Clamp01(_researchElapsedSeconds / duration);
            }

            string resultName = string.IsNullOrWhiteSpace(result.DisplayName)
                ? result.name
                : result.DisplayName;
            Notify("Изучение: " + resultName + "…");

            while (_researchElapsedSeconds < duration)
            {
                _researchElapsedSeconds += WorldClock.Instance != null ? WorldClock.Instance.DeltaGameSeconds : 0f;
                if (_progressSlider != null)
                {
                    _progressSlider.value = Mathf.Clamp01(_researchElapsedSeconds / duration);
                }

                // Progress advances once per frame. The exit check runs on the next frame, which
                // is why Phase must handle elapsed at or past the duration while IsRunning is
                // still true.
                yield return null;
            }

            if (_progressSlider != null)
            {
                _progressSlider.value = 1f;
            }

            // A failed delivery, whether from a full warehouse or no warehouse, ends the coroutine
            // and hands the result to the pending path.
            if (!TryDeliverResultToWarehouse(result))
            {
                EnterPendingWarehouseDelivery(result);
                yield break;
            }

            CompleteResearchSuccess(result);
        }

        /// <summary>
        /// Both the coroutine and the pending flush call this method, so the base and mutagen are
        /// resolved with pending values first.
        /// </summary>
        private void CompleteResearchSuccess(MonsterData result)
        {
            MonsterData resolvedBase = _pendingBase != null ? _pendingBase : _activeBase;
            MutagenId resolvedMutagen = _pendingBase != null ? _pendingMutagen : _activeMutagen;

            if (_research == null)
            {
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            }

            // For a new pair, MarkResearched also unlocks the catalog's result through its own
            // registry lookup. The direct Unlock below runs in either case.
            _research?.MarkResearched(resolvedBase, resolvedMutagen);

            if (_unlockRegistry == null)
            {
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            }
            if (_unlockRegistry != null)
            {
                _unlockRegistry.Unlock(result);
            }
            else
            {
                Debug.LogWarning(
                    "[Mutation] LabMonsterUnlockRegistry не найден — вид не открыт для производства.",
                    this);
            }

            // Капсула результата того же вида сразу попадает в каталог крафта куба выращивания.
            PlaceableData capsule = _catalog != null
                ? _catalog.GetCapsuleForMutagen(resolvedMutagen)
                : null;
            if (capsule != null)
            {
                if (_capsuleUnlock == null)
                {
                    _capsuleUnlock = FindFirstObjectByType<LabCapsuleUnlockRegistry>();
                }
                _capsuleUnlock?.Unlock(capsule);
            }

            // Each completed mutation counts as exactly one produced monster.
            PeriodStatsTracker.Resolve()?.NotifyMonstersProduced(1);

            string resultName = string.IsNullOrWhiteSpace(result.DisplayName)
                ? result.name
                : result.DisplayName;
            Debug.Log($"[Mutation] Изучен {resultName}: на складе + доступен для производства в лаборатории.",
                this);

            if (_toast == null)
            {
                _toast = FindFirstObjectByType<LabResearchToast>();
            }

            _toast?.ShowResearchCompleted(resultName);
            Notify(resultName + ": на складе и доступен для производства");

            FmodAudioService.Resolve()?.PlayMutationComplete();

            // This must run last, because it clears the pending and active fields that were read
            // above.
            FinishAndResetResearch();
        }

        /// <summary>
        /// Adds one unit of the result. It returns false when the result is null, no warehouse
        /// exists, or TryAddStock refuses.
        /// </summary>
        private bool TryDeliverResultToWarehouse(MonsterData result)
        {
            if (result == null)
            {
                return false;
            }

            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null)
            {
                return false;
            }

            // Subscribes here as well, because the warehouse may be found only at this point and
            // later stock changes must trigger retries.
            EnsureWarehouseSubscription();
            return _warehouse.TryAddStock(result, 1);
        }

        /// <summary>
        /// Moves a finished run into the pending state. The active fields are left set, and the
        /// pending base and mutagen are copied from them so that completion can still mark the
        /// right pair.
        /// </summary>
        private void EnterPendingWarehouseDelivery(MonsterData result)
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }

            IsRunning = false;
            _pendingResult = result;
            _pendingBase = _activeBase;
            _pendingMutagen = _activeMutagen;
            _pendingPollTimer = 0f;

            if (_progressSlider != null)
            {
                _progressSlider.value = 1f;
            }

            SetProgressVisible(true);

            string resultName = string.IsNullOrWhiteSpace(result.DisplayName)
                ? result.name
                : result.DisplayName;
            Notify("Склад полон — ждём место для: " + resultName);
            Debug.LogWarning(
                $"[Mutation] Прогресс 100%, ждём место на складе: {resultName}",
                this);
        }

        private void TryFlushPendingWarehouseDelivery()
        {
            if (_pendingResult == null)
            {
                return;
            }

            // The field is cleared before the attempt. If TryAddStock raises StockChanged before
            // returning, the nested flush finds nothing pending and cannot deliver the same result
            // twice.
            MonsterData result = _pendingResult;
            _pendingResult = null;

            if (!TryDeliverResultToWarehouse(result))
            {
                // On failure the result is put back and the full bar stays visible until the next
                // poll or stock change.
                _pendingResult = result;
                if (_progressSlider != null)
                {
                    _progressSlider.value = 1f;
                }
                SetProgressVisible(true);
                return;
            }

            _pendingPollTimer = 0f;
            CompleteResearchSuccess(result);
        }

        private void OnWarehouseStockChanged()
        {
            TryFlushPendingWarehouseDelivery();
        }

        /// <summary>
        /// Pending fields are cleared before AbortRunningResearch, which resets only the active
        /// fields and the slider.
        /// </summary>
        private void FinishAndResetResearch()
        {
            _pendingResult = null;
            _pendingBase = null;
            AbortRunningResearch();
            _mutation?.ResetAfterCycle();
        }

        private void AbortRunningResearch()
        {
            StopRunningRoutine();

            _activeBase = null;
            // MutagenId.Fire is used as the cleared value, so a cleared ActiveMutagen reads as
            // Fire.
            _activeMutagen = MutagenId.Fire;
            _activeResult = null;
            _researchDuration = 0f;
            _researchElapsedSeconds = 0f;
            SetProgressVisible(false);

            if (_progressSlider != null)
            {
                _progressSlider.value = 0f;
            }
        }

        /// <summary>
        /// Resets both the active and the pending sets of fields in one step, unlike
        /// AbortRunningResearch, which leaves pending delivery intact.
        /// </summary>
        private void ClearStateForRestore()
        {
            StopRunningRoutine();
            _pendingResult = null;
            _pendingBase = null;
            _pendingMutagen = MutagenId.Fire;
            _activeBase = null;
            _activeMutagen = MutagenId.Fire;
            _activeResult = null;
            _researchDuration = 0f;
            _researchElapsedSeconds = 0f;
            _pendingPollTimer = 0f;
            SetProgressVisible(false);
            if (_progressSlider != null)
            {
                _progressSlider.value = 0f;
            }
        }

        /// <summary>
        /// IsRunning is cleared even when no coroutine handle exists.
        /// </summary>
        private void StopRunningRoutine()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }
            IsRunning = false;
        }

        private void EnsureWarehouseSubscription()
        {
            if (_warehouse == null)
            {
                _warehouse = FindFirstObjectByType<LabMonsterWarehouse>();
            }

            if (_warehouse == null || _warehouseSubscribed)
            {
                return;
            }

            _warehouse.StockChanged += OnWarehouseStockChanged;
            _warehouseSubscribed = true;
        }

        /// <summary>
        /// The flag is reset even when the warehouse reference is gone, so a later
        /// EnsureWarehouseSubscription can subscribe again.
        /// </summary>
        private void UnsubscribeWarehouse()
        {
            if (!_warehouseSubscribed || _warehouse == null)
            {
                _warehouseSubscribed = false;
                return;
            }

            _warehouse.StockChanged -= OnWarehouseStockChanged;
            _warehouseSubscribed = false;
        }

        private void SetProgressVisible(bool visible)
        {
            if (_progressSlider == null)
            {
                return;
            }

            // SetActive is called only when the state actually changes.
            if (_progressSlider.gameObject.activeSelf != visible)
            {
                _progressSlider.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Messages are dropped silently when no LabResearchToast can be found.
        /// </summary>
        private void Notify(string message)
        {
            if (_toast == null)
            {
                _toast = FindFirstObjectByType<LabResearchToast>();
            }

            _toast?.ShowMessage(message);
        }
    }
}
