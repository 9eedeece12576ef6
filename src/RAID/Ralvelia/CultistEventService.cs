/*
 * Plays one-time cultist dialogue events, each possibly unlocking a laser placeable. The events go
 * through a FIFO queue and are shown one modal at a time. Triggers are reaching the intro day plus
 * a game-time delay, the number of open rooms crossing each laser's threshold, and prestige points
 * reaching the red-laser threshold. Start subscribes to clock, prestige and room events, then
 * waits three frames before checking every trigger once for conditions that already hold.
 * CaptureState and ApplySaveState save and restore the fired set and the intro countdown, and a
 * restore re-grants the unlocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Execution order 130 makes Awake, Start and Update run after scripts with the default order
    /// of 0.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(130)]
    public sealed class CultistEventService : MonoBehaviour
    {
        [SerializeField] private CultistEventConfig _config;
        [SerializeField] private CultistDialogueModal _modal;
        [SerializeField] private Landenia.GameManager _gameManager;
        [SerializeField] private WorldClock _worldClock;

        [Tooltip("Если выкл — на сцене LabTutorial ивент культиста не стартует.")]
        [SerializeField] private bool _runOnTutorialScene;

        /// <summary>
        /// Events already shown. They are never queued or shown again.
        /// </summary>
        private readonly HashSet<CultistEventId> _fired = new HashSet<CultistEventId>();
        private readonly Queue<CultistEventId> _pending = new Queue<CultistEventId>();
        /// <summary>
        /// Mirrors the contents of _pending, so a second QueueEvent for an id already waiting is
        /// rejected without scanning the queue.
        /// </summary>
        private readonly HashSet<CultistEventId> _pendingSet = new HashSet<CultistEventId>();
        /// <summary>
        /// Rooms subscribed to are remembered, so unsubscribing reaches exactly those rooms even if
        /// the scene's RoomGrids change.
        /// </summary>
        private readonly List<Landenia.Room> _boundRooms = new List<Landenia.Room>();

        private Landenia.Prestige _prestige;
        /// <summary>
        /// Set at the end of Start. Update does nothing before that, and ApplySaveState only
        /// restarts the bootstrap after it.
        /// </summary>
        private bool _started;
        private bool _bootstrapDone;
        private bool _introDelayArmed;
        /// <summary>
        /// Countdown in game seconds until the intro is queued. Only meaningful while
        /// _introDelayArmed is true.
        /// </summary>
        private float _introDelayRemaining;
        /// <summary>
        /// True while the modal is open. It holds further events in the queue until the modal's
        /// close callback runs.
        /// </summary>
        private bool _showing;

        public IReadOnlyCollection<CultistEventId> FiredEvents => _fired;

        /// <summary>Лазер открыт культистом.</summary>
        public event Action<Landenia.PlaceableData> LaserUnlockRequested;

        private void Awake()
        {
            // On the tutorial scene the service turns itself off unless _runOnTutorialScene is
            // set.
            if (!_runOnTutorialScene
                && SceneManager.GetActiveScene().name == "LabTutorial")
            {
                enabled = false;
                gameObject.SetActive(false);
                return;
            }

            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<Landenia.GameManager>();
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_modal == null)
                _modal = GetComponentInChildren<CultistDialogueModal>(true);
            if (_modal == null)
                _modal = FindFirstObjectByType<CultistDialogueModal>(FindObjectsInactive.Include);
        }

        private void OnEnable()
        {
            // References may still be missing at first enable, so Start binds again. Each Bind
            // method unsubscribes before subscribing, so repeated binding does not double
            // handlers.
            BindClock(true);
            BindPrestige(true);
            BindRooms(true);
        }

        private void OnDisable()
        {
            BindClock(false);
            BindPrestige(false);
            BindRooms(false);
        }

        private void Start()
        {
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<Landenia.GameManager>();
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_modal == null)
                _modal = FindFirstObjectByType<CultistDialogueModal>(FindObjectsInactive.Include);

            // Prestige may not exist yet. Update keeps retrying BindPrestige until it does.
            _prestige = _gameManager != null ? _gameManager.Prestige : null;
            BindClock(true);
            BindPrestige(true);
            BindRooms(true);

            _started = true;
            StartCoroutine(BootstrapAfterLoadWindow());
        }

        /// <summary>
        /// Ждём несколько кадров после загрузки, затем сверяем
        /// сохранённые ивент-флаги с фактическим состоянием игры - и только потом
        /// планируем/запускаем новые ивенты.
        /// </summary>
        private System.Collections.IEnumerator BootstrapAfterLoadWindow()
        {
            // Waiting three frames before evaluation gives other scripts time to load and restore
            // state.
            yield return null;
            yield return null;
            yield return null;

            // ApplySaveState starts the bootstrap again; the flag keeps it to one run when the
            // first one is still waiting.
            if (_bootstrapDone)
                yield break;
            _bootstrapDone = true;

            EvaluateAllTriggers();
            TryArmIntroDelay();
            TryShowNext();
        }

        private void Update()
        {
            if (!_started || _config == null) return;

            // Picks up prestige as soon as GameManager exposes it, after which Update stops
            // retrying.
            if (_prestige == null && _gameManager != null)
                BindPrestige(true);

            TickIntroDelay();
        }

        public bool HasFired(CultistEventId id) => _fired.Contains(id);

        public CultistSaveSnapshot CaptureState()
        {
            // Reward placeables are stored by save id without duplicates. Two fired events that
            // share one laser produce a single entry.
            var ids = new List<int>(_fired.Count);
            var unlocks = new List<string>(4);
            foreach (var id in _fired)
            {
                ids.Add((int)id);
                Landenia.PlaceableData reward = _config != null ? _config.GetLaserReward(id) : null;
                if (reward != null && reward.HasSaveId && !unlocks.Contains(reward.SaveId))
                    unlocks.Add(reward.SaveId);
            }

            return new CultistSaveSnapshot
            {
                FiredEventIds = ids.ToArray(),
                UnlockedPlaceableIds = unlocks.ToArray(),
                IntroDelayArmed = _introDelayArmed && !HasFired(CultistEventId.Intro),
                IntroDelayRemaining = _introDelayRemaining
            };
        }

        public void ApplySaveState(CultistSaveSnapshot snapshot)
        {
            // Triggers are evaluated again after the load window, against the restored flags.
            _bootstrapDone = false;
            if (_started)
                StartCoroutine(BootstrapAfterLoadWindow());
            // Events queued for the previous state are dropped and any open dialogue is closed
            // before the saved flags replace _fired.
            ClearPendingAndHideModal();

            _fired.Clear();
            if (snapshot?.FiredEventIds != null)
            {
                for (var i = 0; i < snapshot.FiredEventIds.Length; i++)
                {
                    var raw = snapshot.FiredEventIds[i];
                    // Saved ids that no longer match a CultistEventId value are skipped.
                    if (!Enum.IsDefined(typeof(CultistEventId), raw)) continue;
                    _fired.Add((CultistEventId)raw);
                }
            }

            // The countdown is restored only if the intro has not fired and time is left.
            // Otherwise it is disarmed and TryArmIntroDelay decides again after bootstrap.
            if (!HasFired(CultistEventId.Intro) && snapshot != null
                                                && snapshot.IntroDelayArmed
                                                && snapshot.IntroDelayRemaining > 0f)
            {
                _introDelayArmed = true;
                _introDelayRemaining = snapshot.IntroDelayRemaining;
            }
            else
            {
                _introDelayArmed = false;
                _introDelayRemaining = 0f;
            }

            // Unlocks are granted from the saved placeable ids through the save asset catalog,
            // then again from each fired event's configured reward.
            ApplyUnlocksFromSnapshot(snapshot);
            ReapplyUnlocksFromFired();
        }

        /// <summary>
        /// Replaces only the fired set. The queue, the intro countdown and unlocks are left
        /// unchanged.
        /// </summary>
        public void RestoreFired(IEnumerable<CultistEventId> fired)
        {
            _fired.Clear();
            if (fired == null) return;
            foreach (var id in fired)
                _fired.Add(id);
        }

        private void ApplyUnlocksFromSnapshot(CultistSaveSnapshot snapshot)
        {
            if (snapshot?.UnlockedPlaceableIds == null || snapshot.UnlockedPlaceableIds.Length == 0)
                return;

            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<Landenia.GameManager>();
            if (_gameManager == null)
                return;

            var catalog = Landenia.Saving.SaveAssetCatalog.LoadDefault();
            if (catalog == null)
                return;

            for (var i = 0; i < snapshot.UnlockedPlaceableIds.Length; i++)
            {
                var saveId = snapshot.UnlockedPlaceableIds[i];
                if (string.IsNullOrWhiteSpace(saveId)) continue;
                if (!catalog.TryGet(saveId, out Landenia.PlaceableData placeable) || placeable == null)
                    continue;

                _gameManager.TryUnlockPlaceable(placeable);
                LaserUnlockRequested?.Invoke(placeable);
            }
        }

        private void ReapplyUnlocksFromFired()
        {
            foreach (CultistEventId id in _fired)
                TryUnlockReward(id);
        }

        private void ClearPendingAndHideModal()
        {
            _pending.Clear();
            _pendingSet.Clear();
            _showing = false;
            _modal?.HideImmediate();
        }

        private void TickIntroDelay()
        {
            if (!_introDelayArmed || HasFired(CultistEventId.Intro)) return;
            // The countdown runs in game time. With no clock, or a delta of zero, it does not
            // advance.
            var deltaSeconds = _worldClock != null ? _worldClock.DeltaGameSeconds : 0f;
            if (deltaSeconds <= 0f) return;

            _introDelayRemaining -= deltaSeconds;
            // For example, with 30 s remaining and 0.5 game seconds per frame, the intro is queued
            // after 60 frames.
            if (_introDelayRemaining > 0f) return;

            _introDelayArmed = false;
            QueueEvent(CultistEventId.Intro);
        }

        private void TryArmIntroDelay()
        {
            if (_config == null || HasFired(CultistEventId.Intro) || _introDelayArmed)
                return;

            // Without a clock the day counts as 1.
            var day = _worldClock != null ? _worldClock.DayNumber : 1;
            if (day < _config.IntroDay) return;

            // A load or day change past the intro day queues the intro at once instead of waiting
            // for the delay.
            if (day > _config.IntroDay)
            {
                QueueEvent(CultistEventId.Intro);
                return;
            }

            _introDelayRemaining = _config.IntroDelayGameSeconds;
            _introDelayArmed = true;
            // A configured delay of zero or less queues the intro immediately, on the intro day
            // itself.
            if (_introDelayRemaining <= 0f)
            {
                _introDelayArmed = false;
                QueueEvent(CultistEventId.Intro);
            }
        }

        private void EvaluateAllTriggers()
        {
            if (_config == null) return;

            // The room and prestige handlers react only to changes, so conditions already met at
            // load are caught here.
            TryArmIntroDelay();

            var openRooms = CountOpenRooms();
            TryQueueRoomEvent(CultistEventId.GreenLaser, openRooms);
            TryQueueRoomEvent(CultistEventId.BlueLaser, openRooms);
            TryQueueRoomEvent(CultistEventId.VioletLaser, openRooms);

            var prestige = _prestige != null ? _prestige.Points : 0;
            if (prestige >= _config.RedLaserPrestigePoints)
                QueueEvent(CultistEventId.RedLaser);
        }

        private void TryQueueRoomEvent(CultistEventId id, int openRooms)
        {
            if (openRooms >= _config.GetRoomThreshold(id))
                QueueEvent(id);
        }

        private void QueueEvent(CultistEventId id)
        {
            // Does nothing for ids that have already fired or are already waiting in the queue.
            if (HasFired(id) || !_pendingSet.Add(id))
                return;

            _pending.Enqueue(id);
            TryShowNext();
        }

        private void TryShowNext()
        {
            // With no modal or no config, events remain queued until a later call succeeds.
            if (_showing || _pending.Count == 0 || _modal == null || _config == null)
                return;

            var id = _pending.Dequeue();
            _pendingSet.Remove(id);
            // An id that fired while it waited, for example through a load, is skipped and the
            // next one is tried.
            if (HasFired(id))
            {
                TryShowNext();
                return;
            }

            // The event is marked fired and its reward granted before the modal opens, so a save
            // made during the dialogue already records it.
            _fired.Add(id);
            TryUnlockReward(id);

            _showing = true;
            // The close callback clears _showing and chains to the next queued event, so queued
            // events play one after another.
            _modal.Show(_config.CultistPortrait, _config.GetDialogue(id), _config.GetVoice(id), () =>
            {
                _showing = false;
                TryShowNext();
            });
        }

        private void TryUnlockReward(CultistEventId id)
        {
            var placeable = _config != null ? _config.GetLaserReward(id) : null;
            if (placeable == null) return;

            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<Landenia.GameManager>();
            if (_gameManager == null)
            {
                Debug.LogWarning($"[Cultist] Нет GameManager — не удалось открыть «{placeable.DisplayName}».", this);
                return;
            }

            var unlocked = _gameManager.TryUnlockPlaceable(placeable);
            // The event is raised even when the placeable was already unlocked, so listeners hear
            // about every reward grant.
            LaserUnlockRequested?.Invoke(placeable);
            if (unlocked)
            {
                Debug.Log($"[Cultist] Ивент {id}: открыт «{placeable.DisplayName}» в магазине.", this);
            }
            else
            {
                Debug.Log($"[Cultist] Ивент {id}: «{placeable.DisplayName}» уже открыт или registry не готов.", this);
            }
        }

        private void BindClock(bool bind)
        {
            if (_worldClock == null)
                _worldClock = WorldClock.Resolve();
            if (_worldClock == null)
                return;

            // Removing the handler first keeps at most one subscription, whatever order the bind
            // and unbind calls come in.
            _worldClock.DayChanged -= OnDayChanged;
            if (bind)
                _worldClock.DayChanged += OnDayChanged;
        }

        private void BindPrestige(bool bind)
        {
            if (_prestige == null && _gameManager != null)
                _prestige = _gameManager.Prestige;
            if (_prestige == null) return;

            _prestige.PointsChanged -= OnPrestigeChanged;
            if (bind)
                _prestige.PointsChanged += OnPrestigeChanged;
        }

        private void BindRooms(bool bind)
        {
            // Old subscriptions are always removed first, so a rebind picks up rooms that now
            // exist and drops ones that are gone.
            for (var i = 0; i < _boundRooms.Count; i++)
            {
                var room = _boundRooms[i];
                if (room != null)
                    room.Opened -= OnRoomOpened;
            }
            _boundRooms.Clear();

            if (!bind) return;

            // Inactive RoomGrids are included, so their rooms can trigger events once opened.
            var roomGrids = FindObjectsByType<Landenia.RoomGrid>(FindObjectsInactive.Include);
            for (var i = 0; i < roomGrids.Length; i++)
            {
                if (roomGrids[i] == null || roomGrids[i].Room == null)
                    continue;
                roomGrids[i].Room.Opened += OnRoomOpened;
                _boundRooms.Add(roomGrids[i].Room);
            }
        }

        private void OnDayChanged() => TryArmIntroDelay();

        private void OnRoomOpened()
        {
            if (_config == null) return;

            var openRooms = CountOpenRooms();
            TryQueueRoomEvent(CultistEventId.GreenLaser, openRooms);
            TryQueueRoomEvent(CultistEventId.BlueLaser, openRooms);
            TryQueueRoomEvent(CultistEventId.VioletLaser, openRooms);
        }

        private void OnPrestigeChanged(int points)
        {
            if (_config == null) return;
            if (points >= _config.RedLaserPrestigePoints)
                QueueEvent(CultistEventId.RedLaser);
        }

        private static int CountOpenRooms()
        {
            // Counts open rooms across every RoomGrid, inactive ones included, each time it is
            // called. Nothing is cached.
            var roomGrids = FindObjectsByType<Landenia.RoomGrid>(FindObjectsInactive.Include);
            var count = 0;
            for (var i = 0; i < roomGrids.Length; i++)
            {
                if (roomGrids[i] != null && roomGrids[i].Room != null && roomGrids[i].Room.IsOpen)
                    count++;
            }
            return count;
        }
    }
}
