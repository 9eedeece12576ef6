/*
 * Acts as a three-state ritual machine on top of a cradle. While waiting, it scans the active
 * lasers in its own room grid every frame. When one laser of each required color hits the target
 * sphere, it chooses the first monster from the cradle's data, starts growth and locks those
 * lasers, recording their save ids. While growing, it ticks the cradle with game-clock seconds
 * until the cradle is ready, then stops it and raises both the UnityEvent and the static
 * AnyGrowthCompleted. The save methods write and reapply the state, progress and locked ids.
 * EnsureInitialized lets any entry point run before Awake.
 */
using System.Collections.Generic;
using Landenia.Saving;
using UnityEngine;
using UnityEngine.Events;

namespace Landenia
{
    /// <summary>
    /// Центральный блок ритуала. Когда в его комнате одновременно активны лазеры всех четырёх цветов
    /// и их лучи целятся в блок, он запускает выращивание Ктулху.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CradleView))]
    public sealed class CthulhuLaserRitual : MonoBehaviour
    {
        /// <summary>
        /// All four colors must be matched at the same time before growth can start.
        /// </summary>
        private static readonly CthulhuLaserColor[] RequiredColors =
        {
            CthulhuLaserColor.Green,
            CthulhuLaserColor.Blue,
            CthulhuLaserColor.Violet,
            CthulhuLaserColor.Red
        };

        /// <summary>
        /// Static event shared by all rituals. Handlers receive the ritual that completed.
        /// </summary>
        public static event System.Action<CthulhuLaserRitual> AnyGrowthCompleted;

        private enum RitualState
        {
            /// <summary>
            /// These integer values are written to save data, so renumbering them would misread
            /// existing saves.
            /// </summary>
            WaitingForLasers = 0,
            Growing = 1,
            Completed = 2
        }

        [Header("Laser target")]
        [Tooltip("Центр капсулы, куда должны попадать лучи.")]
        [SerializeField] private Transform _targetPoint;
        [Tooltip("Допустимый радиус попадания вокруг центра капсулы.")]
        [SerializeField, Min(0.05f)] private float _targetRadius = 1f;

        [Header("Story events")]
        [SerializeField] private UnityEvent _onGrowthStarted;
        [SerializeField] private UnityEvent _onGrowthCompleted;

        /// <summary>
        /// Rebuilt on every waiting frame and kept after the start, so StopLaserFx can still find
        /// the participating emitters.
        /// </summary>
        private readonly Dictionary<CthulhuLaserColor, CthulhuLaserEmitter> _matchedLasers = new Dictionary<CthulhuLaserColor, CthulhuLaserEmitter>();
        /// <summary>
        /// Unlike _matchedLasers, these ids survive a save and load, which lets locks and the FX
        /// shutdown be reapplied later.
        /// </summary>
        private readonly List<string> _lockedLaserIds = new List<string>();

        private CradleView _cradleView;
        private CradleGrowVisual _growVisual;
        private Cradle _cradle;
        private IGameClock _gameClock;
        private RoomGrid _roomGrid;
        private RitualState _state;

        public bool HasStarted => _state != RitualState.WaitingForLasers;

        public bool IsCompleted => _state == RitualState.Completed;

        /// <summary>
        /// Точка, которую удобно использовать как фактический LookAt/Follow для катсцены.
        /// </summary>
        public Transform CutsceneLookPoint
        {
            get
            {
                // Prefers the shown monster, then the target point, then this object's transform.
                if (_growVisual != null && _growVisual.ShownMonsterTransform != null)
                {
                    return _growVisual.ShownMonsterTransform;
                }

                return _targetPoint != null ? _targetPoint : transform;
            }
        }

        private void Awake()
        {
            EnsureInitialized();
        }

        private void Update()
        {
            // Runs every frame so that references still missing, such as the clock, are retried.
            EnsureInitialized();

            if (_state == RitualState.WaitingForLasers)
            {
                if (TryCollectRequiredLasers())
                {
                    StartRitual();
                }

                return;
            }

            if (_state != RitualState.Growing || _cradle == null)
            {
                return;
            }

            // With no clock the delta is zero, so growth stalls rather than failing.
            _cradle.Tick(_gameClock?.DeltaGameSeconds ?? 0d);

            if (_cradle.IsReady)
            {
                CompleteRitual();
            }
        }

        public bool IsHitByRay(Vector3 origin, Vector3 direction, float maximumDistance)
        {
            // A zero direction or a non-positive range cannot hit anything.
            if (maximumDistance <= 0f || direction.sqrMagnitude <= Mathf.Epsilon)
            {
                return false;
            }

            Vector3 targetPosition = _targetPoint != null ? _targetPoint.position : transform.position;
            Vector3 beamDirection = direction.normalized;
            // The projection is the distance along the beam to the point closest to the target. A
            // target behind the origin gives a negative value and is rejected.
            float projection = Vector3.Dot(targetPosition - origin, beamDirection);
            if (projection < 0f || projection > maximumDistance)
            {
                return false;
            }

            Vector3 closestPoint = origin + beamDirection * projection;
            // Compares squared distances to avoid a square root. For example, with origin (0,0,0),
            // direction (0,0,2) and target (0.6,0,5), the projection is 5, the closest point is
            // (0,0,5) and the squared distance 0.36 falls within a radius of 1, so the ray hits.
            return (targetPosition - closestPoint).sqrMagnitude <= _targetRadius * _targetRadius;
        }

        public bool TryCaptureState(CthulhuLaserRitualSaveData target, out string error)
        {
            EnsureInitialized();
            error = string.Empty;

            if (target == null)
            {
                error = "Не создан раздел сохранения ритуала Ктулху.";
                return false;
            }

            // The enum is stored as its integer value and progress comes straight from the cradle.
            target.State = (int)_state;
            target.Progress = _cradle != null ? _cradle.Progress : 0d;
            target.LockedLaserInstanceIds.Clear();
            target.LockedLaserInstanceIds.AddRange(_lockedLaserIds);
            return true;
        }

        public bool TryRestoreState(CthulhuLaserRitualSaveData source, out string error)
        {
            EnsureInitialized();
            error = string.Empty;
            if (source == null)
            {
                // A missing save section counts as nothing to restore, and the restore still
                // reports success.
                return true;
            }

            // Unlocks the lasers recorded for the current state first. This happens even if the
            // saved data is then rejected.
            ClearPreviousLaserLocks();

            if (!System.Enum.IsDefined(typeof(RitualState), source.State))
            {
                error = $"Некорректное состояние ритуала Ктулху: {source.State}.";
                return false;
            }

            RitualState state = (RitualState)source.State;
            MonsterData cthulhu = ResolveCthulhu();
            if (state != RitualState.WaitingForLasers && cthulhu == null)
            {
                error = "В CtulhuCradle не назначен MonsterData Ктулху.";
                return false;
            }

            // A Completed state forces full growth duration, whatever progress was saved.
            double progress = state == RitualState.Completed ? cthulhu.GrowthDuration : source.Progress;
            // Only the Growing state passes true for intentional growth.
            bool intentionalGrowth = state == RitualState.Growing;

            if (state == RitualState.WaitingForLasers)
            {
                // The waiting state restores an empty cradle with no monster.
                if (!_cradle.TryRestoreState(null, 0d, false))
                {
                    error = "Не удалось восстановить ожидание лазеров Ктулху.";
                    return false;
                }
            }
            else if (!_cradle.TryRestoreState(cthulhu, progress, intentionalGrowth))
            {
                error = "В сохранении записан некорректный прогресс выращивания Ктулху.";
                return false;
            }

            _state = state;
            _lockedLaserIds.Clear();
            if (source.LockedLaserInstanceIds != null)
            {
                // Stored as a copy of the saved list, and the ids are then used to relock the
                // matching emitters.
                _lockedLaserIds.AddRange(source.LockedLaserInstanceIds);
            }

            RestoreLaserLocks();
            return true;
        }

        private bool TryCollectRequiredLasers()
        {
            _matchedLasers.Clear();

            foreach (CthulhuLaserEmitter emitter in CthulhuLaserEmitter.AllActive)
            {
                if (emitter == null || emitter.PlacedItem == null)
                {
                    continue;
                }

                // Учитываются только лазеры из той же сетки комнаты.
                if (_roomGrid != null && emitter.PlacedItem.RoomGrid != _roomGrid)
                {
                    continue;
                }

                // The first aimed emitter of each color wins, and later emitters of the same color
                // are ignored.
                if (!_matchedLasers.ContainsKey(emitter.Color) && emitter.IsAimedAt(this))
                {
                    _matchedLasers.Add(emitter.Color, emitter);
                }
            }

            for (int i = 0; i < RequiredColors.Length; i++)
            {
                if (!_matchedLasers.ContainsKey(RequiredColors[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private void StartRitual()
        {
            MonsterData cthulhu = ResolveCthulhu();
            if (_cradle == null || cthulhu == null)
            {
                Debug.LogError("[Cthulhu] В колыбельке не назначен Ктулху.", this);
                return;
            }

            // If choosing the monster fails, TryStart is skipped, and neither the state nor any
            // lock changes.
            if (!_cradle.TryChooseMonster(cthulhu, true) || !_cradle.TryStart())
            {
                Debug.LogError("[Cthulhu] Не удалось запустить выращивание Ктулху.", this);
                return;
            }

            _lockedLaserIds.Clear();
            for (int i = 0; i < RequiredColors.Length; i++)
            {
                CthulhuLaserEmitter emitter = _matchedLasers[RequiredColors[i]];
                emitter.LockForRitual();
                // An emitter without a save id is still locked but is not recorded, so its lock is
                // not reapplied after loading.
                string id = emitter.PlacedItem.SaveInstanceId;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    _lockedLaserIds.Add(id);
                }
            }

            _state = RitualState.Growing;
            _onGrowthStarted?.Invoke();
        }

        private void CompleteRitual()
        {
            if (_state != RitualState.Growing)
            {
                return;
            }

            // The state is set before the events fire, so listeners already see IsCompleted as
            // true.
            _cradle.TryStop();
            _state = RitualState.Completed;
            _onGrowthCompleted?.Invoke();
            AnyGrowthCompleted?.Invoke(this);
        }

        /// <summary>
        /// Вызывается в финале по Signal. Выключается лазерный FX всех лазеров, участвующих в состоянии ритуала.
        /// </summary>
        public void StopLaserFx()
        {
            foreach (CthulhuLaserEmitter emitter in CthulhuLaserEmitter.AllActive)
            {
                if (emitter?.PlacedItem == null)
                {
                    continue;
                }

                // After a load _matchedLasers is empty, so the saved ids identify the
                // participating emitters instead.
                bool participated = _matchedLasers.ContainsValue(emitter) || _lockedLaserIds.Contains(emitter.PlacedItem.SaveInstanceId);
                if (participated)
                {
                    emitter.StopBeamFx();
                }
            }
        }

        public void ApplyFinalMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            EnsureInitialized();
            _growVisual?.ApplyMaterial(material);
        }

        private MonsterData ResolveCthulhu()
        {
            if (_cradleView?.Data?.PossibleMonsters == null)
            {
                return null;
            }

            // Берётся первый назначенный монстр сюжетной колыбельки.
            for (int i = 0; i < _cradleView.Data.PossibleMonsters.Count; i++)
            {
                MonsterData data = _cradleView.Data.PossibleMonsters[i];
                if (data != null)
                {
                    return data;
                }
            }

            return null;
        }

        private void RestoreLaserLocks()
        {
            if (_lockedLaserIds.Count == 0)
            {
                return;
            }

            // Includes inactive emitters, so lasers that are disabled at load time are locked as
            // well.
            foreach (CthulhuLaserEmitter emitter in FindObjectsByType<CthulhuLaserEmitter>(FindObjectsInactive.Include))
            {
                if (emitter?.PlacedItem != null && _lockedLaserIds.Contains(emitter.PlacedItem.SaveInstanceId))
                {
                    emitter.LockForRitual();
                }
            }
        }

        private void ClearPreviousLaserLocks()
        {
            if (_lockedLaserIds.Count == 0)
            {
                return;
            }

            foreach (CthulhuLaserEmitter emitter in FindObjectsByType<CthulhuLaserEmitter>(FindObjectsInactive.Include))
            {
                if (emitter?.PlacedItem != null && _lockedLaserIds.Contains(emitter.PlacedItem.SaveInstanceId))
                {
                    emitter.UnlockAfterRestore();
                }
            }
        }

        private void EnsureInitialized()
        {
            if (_cradleView == null)
            {
                _cradleView = GetComponent<CradleView>();
            }

            if (_growVisual == null)
            {
                _growVisual = GetComponent<CradleGrowVisual>();
            }

            if (_cradle == null && _cradleView != null)
            {
                // The cradle view is initialized before its Cradle is read, so _cradle is not
                // taken before the view has set it up.
                _cradleView.Initialize();
                _cradle = _cradleView.Cradle;
            }

            if (_gameClock == null)
            {
                _gameClock = WorldClockGameClock.Resolve();
            }

            if (_roomGrid == null)
            {
                // Searched in parents, so the ritual block must sit under its room's grid to limit
                // matching to that room.
                _roomGrid = GetComponentInParent<RoomGrid>();
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            // The sphere drawn here matches the radius used by IsHitByRay.
            Gizmos.DrawWireSphere(_targetPoint != null ? _targetPoint.position : transform.position, _targetRadius);
        }
    }
}
