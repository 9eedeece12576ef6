/*
 * Keeps a single game-time counter in seconds, advances it each frame from Unity's scaled
 * deltaTime, and derives from it the calendar (day, week, year), the hour and minute, the day
 * phase, and the sun and atmosphere values used for lighting. Speed tiers and pause work through
 * Time.timeScale: ApplyUnityTimeScale writes the current multiplier, so pausing also freezes every
 * other scaled-time system. Listeners subscribe to DayChanged, WeekChanged, PhaseHintChanged and
 * SpeedChanged. The cached last day, week and phase decide when these events fire, and they are
 * reset in Awake and RestoreState so a jump in time does not raise them. Other code reaches the
 * clock through Instance or Resolve.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Глобальные игровые часы с ускорением как в Whiskerwood: множители скорости
    /// x1 / x2 / x3 + пауза. Календарь: недели по <see cref="DaysPerWeek"/> дней,
    /// год — 365 игровых суток. Часы циклически проходят 24-часовой день.
    ///
    /// — <see cref="DayNumber"/> / <see cref="AbsoluteDayNumber"/> — номер игровых суток с единицы.
    /// — <see cref="DayOfWeek"/> / <see cref="DayOfYear"/> — текущий день внутри недели/года 1-based (для UI HUD).
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class WorldClock : MonoBehaviour
    {
        [Header("Scale")]
        [Tooltip("Сколько реальных секунд длится один игровой день (24 игровых часа) на скорости ×1.")]
        [SerializeField] private float _realSecondsPerGameDay = 480f;

        [Header("Speed (как Whiskerwood: 1 / 2 / 3 + пауза)")]
        [SerializeField, Min(0.1f)] private float _speedTier1 = 1f;
        [SerializeField, Min(0.1f)] private float _speedTier2 = 2f;
        [SerializeField, Min(0.1f)] private float _speedTier3 = 3f;
        [SerializeField, Range(1, 3)] private int _startSpeedTier = 1;

        [Header("Calendar")]
        [Tooltip("Сколько игровых дней в одной неделе.")]
        [SerializeField, Min(1)] private int _daysPerWeek = 7;

        [Header("Start")]
        [SerializeField, Range(0, 23)] private int _startHour = 6;
        [SerializeField, Range(0, 59)] private int _startMinute;

        /// <summary>
        /// Стартовый год внутриигрового календаря. С него начинается отсчёт <see cref="Year"/>.
        /// </summary>
        public const int EpochYear = 1818;

        /// <summary>
        /// The only stored time value; every calendar, clock and phase property is recomputed from
        /// it on each read.
        /// </summary>
        private double _totalGameSeconds;
        private bool _started;
        private int _speedTier = 1;
        private bool _paused;

        /// <summary>
        /// Last observed day, week and phase; Update compares against them so each event fires once
        /// per change.
        /// </summary>
        private int _lastDay = -1;
        private int _lastWeek = -1;

        private const double SecondsPerDay = 86400.0;
        private const int DaysPerYear = 365;

        /// <summary>
        /// Assigned in Awake to the most recently awakened clock and cleared in OnDestroy only by
        /// that same instance.
        /// </summary>
        public static WorldClock Instance { get; private set; }

        public event Action DayChanged;
        public event Action WeekChanged;
        public event Action<DayPhase> PhaseHintChanged;
        /// <summary>Вызывается при смене скорости или паузы — обновляет UI.</summary>
        public event Action SpeedChanged;

        /// <summary>
        /// Game seconds added in the latest Update. It is 0 while paused and reset to 0 by
        /// RestoreState.
        /// </summary>
        public float DeltaGameSeconds { get; private set; }

        public double TotalGameSeconds => _totalGameSeconds;

        public bool IsPaused => _paused;

        /// <summary>1 = норма, 2 и 3 — ускорение (как в Whiskerwood).</summary>
        public int SpeedTier => _speedTier;

        /// <summary>Фактическая скорость игрового времени на текущем тире.</summary>
        public float SpeedMultiplier => _paused ? 0f : ResolveTierMultiplier(_speedTier);

        private DayPhase _lastPhaseHint;

        // ------------------------------------------------------------------
        // Инициализация
        // ------------------------------------------------------------------

        private void Awake()
        {
            Instance = this;
            _realSecondsPerGameDay = Mathf.Max(10f, _realSecondsPerGameDay);
            _daysPerWeek = Mathf.Max(1, _daysPerWeek);
            _totalGameSeconds = _startHour * 3600.0 + _startMinute * 60.0;
            _speedTier = Mathf.Clamp(_startSpeedTier, 1, 3);
            _paused = false;
            // Caching the starting day, week and phase here keeps the first Update from treating
            // the initial state as a change.
            _lastDay = DaysPassed;
            _lastWeek = WeekNumber;
            _lastPhaseHint = PhaseFromClock;
            _started = true;

            // Guarantees a PeriodStatsTracker lives on the same GameObject, adding one only when
            // none is present.
            if (GetComponent<PeriodStatsTracker>() == null)
                gameObject.AddComponent<PeriodStatsTracker>();

            // The time scale is written here and again in Start, after other objects have run
            // Awake.
            ApplyUnityTimeScale();
        }

        private void Start()
        {
            // A GameSpeedHud is created through EnsureOnScene only when the scene has none.
            if (FindFirstObjectByType<GameSpeedHud>() == null)
                GameSpeedHud.EnsureOnScene();

            ApplyUnityTimeScale();
        }

        private void OnDestroy()
        {
            // Only the current instance resets Time.timeScale to 1, so destroying an extra clock
            // leaves the active clock's speed untouched.
            if (Instance == this)
            {
                Instance = null;
                Time.timeScale = 1f;
            }
        }

        private void OnDisable()
        {
            // While the clock is disabled, scaled time runs at normal speed instead of staying at
            // 0 or a tier multiplier; OnEnable puts the multiplier back.
            if (Instance == this)
                Time.timeScale = 1f;
        }

        private void OnEnable()
        {
            if (Instance == this && _started)
                ApplyUnityTimeScale();
        }

        private void OnValidate()
        {
            // Mirrors the Awake clamps so inspector edits are bounded immediately.
            _realSecondsPerGameDay = Mathf.Max(10f, _realSecondsPerGameDay);
            _daysPerWeek = Mathf.Max(1, _daysPerWeek);
            _speedTier1 = Mathf.Max(0.1f, _speedTier1);
            _speedTier2 = Mathf.Max(0.1f, _speedTier2);
            _speedTier3 = Mathf.Max(0.1f, _speedTier3);
            _startSpeedTier = Mathf.Clamp(_startSpeedTier, 1, 3);
        }

        // ------------------------------------------------------------------
        // Управление скоростью и паузой
        // ------------------------------------------------------------------

        /// <summary>Пауза: игровое время не идёт ни в каком режиме.</summary>
        public void SetPaused(bool paused)
        {
            // Setting the same state again is a no-op and raises no SpeedChanged.
            if (_paused == paused) return;
            _paused = paused;
            ApplyUnityTimeScale();
            SpeedChanged?.Invoke();
        }

        /// <summary>Переключить паузу.</summary>
        public void TogglePause() => SetPaused(!_paused);

        /// <summary>Выбрать тир скорости (1–3) и снять паузу.</summary>
        public void SetSpeedTier(int tier)
        {
            tier = Mathf.Clamp(tier, 1, 3);
            // changed is computed before the fields are overwritten: picking the current tier
            // while paused still counts as a change because it unpauses.
            bool changed = _paused || _speedTier != tier;
            _speedTier = tier;
            _paused = false;
            ApplyUnityTimeScale();
            if (changed) SpeedChanged?.Invoke();
        }

        /// <summary>
        /// Any tier other than 2 or 3 falls back to the tier-1 multiplier.
        /// </summary>
        private float ResolveTierMultiplier(int tier) => tier switch
        {
            2 => _speedTier2,
            3 => _speedTier3,
            _ => _speedTier1,
        };

        private void ApplyUnityTimeScale()
        {
            // SpeedMultiplier is 0 while paused, which makes Time.deltaTime 0 and stops Update
            // from advancing game time.
            Time.timeScale = SpeedMultiplier;
        }

        // ------------------------------------------------------------------
        // Тик
        // ------------------------------------------------------------------

        private void Update()
        {
            if (!_started) return;

            // Writes the multiplier back whenever something else has changed Time.timeScale, so
            // the tier and pause state keep control of it.
            float targetTimeScale = SpeedMultiplier;
            if (!Mathf.Approximately(Time.timeScale, targetTimeScale))
                Time.timeScale = targetTimeScale;

            // deltaTime is already scaled by the tier. For a 1/60 s real frame at tier 2,
            // deltaTime is 1/30 and 1/30 * 180 = 6 game seconds.
            float scale = (float)(SecondsPerDay / Mathf.Max(10f, _realSecondsPerGameDay));
            DeltaGameSeconds = Time.deltaTime * scale;

            // While paused, the counter stays unchanged and no events fire.
            if (DeltaGameSeconds <= 0f) return;

            _totalGameSeconds += DeltaGameSeconds;

            // DayChanged зовём при каждой смене игровых суток; WeekChanged — при смене недели.
            int day = DaysPassed;
            // If one frame crosses more than one day boundary, DayChanged still fires only once.
            // The week is only checked after a day change, because the week number cannot change
            // without one.
            if (day != _lastDay)
            {
                _lastDay = day;
                DayChanged?.Invoke();

                int week = WeekNumber;
                if (week != _lastWeek)
                {
                    _lastWeek = week;
                    WeekChanged?.Invoke();
                }
            }

            // Смена подсказки фазы (утро/день/вечер/ночь).
            DayPhase hint = PhaseFromClock;
            // The phase hint is compared every ticking frame, independently of the day check, and
            // fires once per phase boundary.
            if (hint != _lastPhaseHint)
            {
                _lastPhaseHint = hint;
                PhaseHintChanged?.Invoke(hint);
            }
        }

        // ------------------------------------------------------------------
        // Календарь
        // ------------------------------------------------------------------

        /// <summary>
        /// Календарные координаты только что завершённого игрового дня: счётчик дней уже
        /// указывает на новый день, поэтому берём на сутки назад.
        /// </summary>
        public void ResolveCompletedDay(out int weekNumber, out int dayOfWeek, out bool weekEnded)
        {
            // The day counter already points at the new day, so one is subtracted. With 7 days per
            // week and DaysPassed 7, the index is 6, giving week 1, day 7 and weekEnded true. At
            // DaysPassed 0 the index is clamped to 0.
            int completedIndex = Mathf.Max(0, DaysPassed - 1);
            int dpw = DaysPerWeek;
            weekNumber = completedIndex / dpw + 1;
            dayOfWeek = completedIndex % dpw + 1;
            weekEnded = dayOfWeek == dpw;
        }

        public void RestoreState(double totalGameSeconds)
        {
            // Negative input becomes 0. Resetting the caches means the next Update raises no day,
            // week or phase event for the jump. This overload leaves speed, pause and timeScale as
            // they are and raises no event itself.
            _totalGameSeconds = Math.Max(0, totalGameSeconds);
            DeltaGameSeconds = 0f;
            _lastDay = DaysPassed;
            _lastWeek = WeekNumber;
            _lastPhaseHint = PhaseFromClock;
        }

        public void RestoreState(double totalGameSeconds, int speedTier, bool paused)
        {
            // SpeedChanged is raised unconditionally here, even when the restored tier and pause
            // match the current ones.
            RestoreState(totalGameSeconds);
            _speedTier = Mathf.Clamp(speedTier, 1, 3);
            _paused = paused;
            ApplyUnityTimeScale();
            SpeedChanged?.Invoke();
        }

        /// <summary>Монотонный счётчик прошедших игровых дней с 0.</summary>
        public int DaysPassed => (int)(_totalGameSeconds / SecondsPerDay);

        /// <summary>Номер текущего игрового дня с 1.</summary>
        public int DayNumber => DaysPassed + 1;

        /// <summary>Абсолютный номер игрового дня относительно начала новой игры: 1, 2, 3 и т. д. Для UI — ещё <see cref="WeekNumber"/> + <see cref="DayOfWeek"/>.</summary>
        public int AbsoluteDayNumber => DayNumber;

        /// <summary>
        /// Read through this clamp everywhere, so week math never divides by zero.
        /// </summary>
        public int DaysPerWeek => Mathf.Max(1, _daysPerWeek);

        /// <summary>
        /// With 7 days per week, DaysPassed 7 gives week 2 and DayOfWeek 1.
        /// </summary>
        public int WeekNumber => DaysPassed / DaysPerWeek + 1;

        public int DayOfWeek => DaysPassed % DaysPerWeek + 1;

        /// <summary>Год по календарю: каждые 365 суток добавляется 1 год, стартуем с <see cref="EpochYear"/>.</summary>
        public int Year => EpochYear + DaysPassed / DaysPerYear;

        /// <summary>Номер дня внутри текущего года (1..365).</summary>
        public int DayOfYear => DaysPassed % DaysPerYear + 1;

        /// <summary>
        /// Seconds into the current day, from 0 up to but not including 86400; 45000 gives Hour 12
        /// and Minute 30.
        /// </summary>
        public float TimeOfDaySeconds => (float)(_totalGameSeconds % SecondsPerDay);

        public int Hour => Mathf.FloorToInt(TimeOfDaySeconds / 3600f) % 24;

        public int Minute => Mathf.FloorToInt(TimeOfDaySeconds / 60f) % 60;

        public int Second => Mathf.FloorToInt(TimeOfDaySeconds) % 60;

        /// <summary>
        /// The phase is chosen from the whole hour only, so 04:59 is still Night.
        /// </summary>
        public DayPhase PhaseFromClock => ResolvePhase(Hour);

        /// <summary>Прогресс внутри текущей фазы 0..1 (для переходов освещения).</summary>
        public float PhaseNormalized => GetPhaseNormalized(TimeOfDaySeconds, PhaseFromClock);

        // ------------------------------------------------------------------
        // Форматирование для UI
        // ------------------------------------------------------------------

        public string FormatClock() => $"{Hour:00}";

        /// <summary>
        /// FormatClock shows only the hour, while this variant adds minutes and seconds.
        /// </summary>
        public string FormatClockWithSeconds() => $"{Hour:00}:{Minute:00}:{Second:00}";

        /// <summary>Час внутри текущих игровых суток `HH:00`, 24-часовой циферблат.</summary>
        public string FormatHourLabel() => $"{Hour:00}:00";

        public string FormatPhaseLabel()
        {
            // A phase outside the four known values gives an empty label.
            return PhaseFromClock switch
            {
                DayPhase.Morning => "УТРО",
                DayPhase.Day => "ДЕНЬ",
                DayPhase.Evening => "ВЕЧЕР",
                DayPhase.Night => "НОЧЬ",
                _ => "",
            };
        }

        /// <summary>Например, `1818  ·  Неделя 5, День 3`.</summary>
        public string FormatCalendarLabel() =>
            $"{Year}  ·  Неделя {WeekNumber}, День {DayOfWeek}";

        /// <summary>Полная строка, например `1818  ·  Неделя 5, День 3  ·  НОЧЬ  03`.</summary>
        public string FormatHudLine() =>
            $"{FormatCalendarLabel()}  ·  {FormatPhaseLabel()}  {FormatClock()}";

        // ------------------------------------------------------------------
        // Фазы дня
        // ------------------------------------------------------------------

        public static DayPhase ResolvePhase(int hour)
        {
            // Night is the fallthrough, covering 21:00 to 04:59 across midnight.
            if (hour >= 5 && hour < 11) return DayPhase.Morning;
            if (hour >= 11 && hour < 17) return DayPhase.Day;
            if (hour >= 17 && hour < 21) return DayPhase.Evening;
            return DayPhase.Night;
        }

        /// <summary>Диапазон часа [start, start+duration) для фазы.</summary>
        public static void GetPhaseHourRange(DayPhase phase, out int startHour, out int durationHours)
        {
            // The four ranges (6 + 6 + 4 + 8 hours) cover all 24 hours and match the boundaries in
            // ResolvePhase.
            switch (phase)
            {
                case DayPhase.Morning:
                    startHour = 5;
                    durationHours = 6;
                    break;
                case DayPhase.Day:
                    startHour = 11;
                    durationHours = 6;
                    break;
                case DayPhase.Evening:
                    startHour = 17;
                    durationHours = 4;
                    break;
                case DayPhase.Night:
                default:
                    startHour = 21;
                    durationHours = 8;
                    break;
            }
        }

        public static float GetPhaseNormalized(float timeOfDaySeconds, DayPhase phase)
        {
            GetPhaseHourRange(phase, out int startHour, out int durationHours);
            float phaseStart = startHour * 3600f;
            float phaseDuration = durationHours * 3600f;
            float secondsInDay = timeOfDaySeconds % 86400f;
            // Negative input is wrapped into the 0..86400 range first.
            if (secondsInDay < 0f) secondsInDay += 86400f;

            float secondsIntoPhase;
            if (phase == DayPhase.Night)
            {
                // Night wraps past midnight. At 02:00 (7200 s), the result is 7200 + (86400 -
                // 75600) = 18000 s into the phase, and 18000 / 28800 gives 0.625.
                secondsIntoPhase = secondsInDay >= phaseStart
                    ? secondsInDay - phaseStart
                    : secondsInDay + (86400f - phaseStart);
            }
            else
            {
                // A time before the phase start goes negative here and is clamped to 0 below.
                secondsIntoPhase = secondsInDay - phaseStart;
            }

            return Mathf.Clamp01(secondsIntoPhase / Mathf.Max(1f, phaseDuration));
        }

        // ------------------------------------------------------------------
        // Солнце и свет
        // ------------------------------------------------------------------

        /// <summary>
        /// Высота солнца в градусах по времени суток: с 05:00 до 21:00 — дуга до 52° в 13:00,
        /// ночью (21:00..05:00) — отрицательная дуга до -58° около 01:00.
        /// </summary>
        public static float EvaluateSunElevationDegrees(float timeOfDaySeconds)
        {
            float hour = (timeOfDaySeconds / 3600f) % 24f;
            if (hour < 0f) hour += 24f;

            const float high = 52f;
            const float low = -58f;

            if (hour >= 5f && hour < 21f)
            {
                // The day arc runs over the 16 hours from 05:00 to 21:00. At 13:00, t = 0.5 and
                // sin(π/2) = 1, giving 52°; it reaches 0° at both ends.
                float t = (hour - 5f) / 16f;
                return Mathf.Sin(t * Mathf.PI) * high;
            }

            const float nightDuration = 8f;
            // Hours after midnight are shifted by 3 to continue the count from 21:00. At 01:00,
            // nightElapsed = 4 and u = 0.5, giving -58°.
            float nightElapsed = hour >= 21f ? hour - 21f : hour + 3f;
            float u = Mathf.Clamp01(nightElapsed / Mathf.Max(0.01f, nightDuration));
            return Mathf.Sin(u * Mathf.PI) * low;
        }

        /// <summary>Интенсивность солнечного света по высоте солнца.</summary>
        public static float EvaluateSunIntensity(float elevationDegrees)
        {
            if (elevationDegrees > 0f)
            {
                // Above the horizon, intensity eases from 0.40 to 1.70 at the 52° peak. At exactly
                // 0° the night branch applies instead and gives 0.32.
                return Mathf.Lerp(0.40f, 1.70f, Mathf.SmoothStep(0f, 1f, elevationDegrees / 52f));
            }

            // Below the horizon, intensity falls linearly from 0.32 at 0° to 0.14 at -58°; deeper
            // values stay at 0.14.
            float nightFactor = Mathf.Clamp01((-elevationDegrees) / 58f);
            return Mathf.Lerp(0.32f, 0.14f, nightFactor);
        }

        /// <summary>
        /// AtmospherePreset для текущего часа: между соседними ключами суток
        /// пресеты фаз из конфига смешиваются со сглаживанием (SmoothStep).
        /// </summary>
        public static AtmospherePreset EvaluateAtmosphere(DayNightConfig config, float timeOfDaySeconds)
        {
            float hour = (timeOfDaySeconds / 3600f) % 24f;
            if (hour < 0f) hour += 24f;

            GetAtmosphereKeys(hour, out float start, out DayPhase phaseStart, out float end, out DayPhase phaseEnd);

            // Both presets come from the config by phase, so two keys of the same phase blend a
            // preset with itself and hold it steady.
            AtmospherePreset presetStart = config.GetPreset(phaseStart);
            AtmospherePreset presetEnd = config.GetPreset(phaseEnd);

            float range = end - start;
            float t = range > 0.0001f ? Mathf.Clamp01((hour - start) / range) : 0f;
            // Smoothstep by hand: at 10:00, between the 8.5 Morning key and the 11 Day key, t =
            // 1.5 / 2.5 = 0.6, which becomes 0.36 * 1.8 = 0.648.
            t = t * t * (3f - 2f * t); 

            return AtmospherePresets.Lerp(presetStart, presetEnd, t);
        }

        /// <summary>
        /// Пара соседних ключей (час, фаза), между которыми лежит заданный час.
        /// </summary>
        private static void GetAtmosphereKeys(float hour, out float h0, out DayPhase p0, out float h1, out DayPhase p1)
        {
            float[] hours = AtmosphereKeyHours;
            DayPhase[] phases = AtmosphereKeyPhases;

            // Both ends are inclusive, so an hour equal to a key matches the earlier pair first.
            for (int i = 0; i < hours.Length - 1; i++)
            {
                if (hour >= hours[i] && hour <= hours[i + 1])
                {
                    h0 = hours[i]; p0 = phases[i];
                    h1 = hours[i + 1]; p1 = phases[i + 1];
                    return;
                }
            }
            // Запасной вариант — ночь на всех сутках.
            h0 = 0f; p0 = DayPhase.Night;
            h1 = 24f; p1 = DayPhase.Night;
        }

        /// <summary>
        /// The two arrays are parallel and of equal length, and the keys span 0 to 24. Pairs of
        /// different phases form the transitions, for example Night at 4.5 to Morning at 5.25,
        /// blended over 45 game minutes.
        /// </summary>
        private static readonly float[] AtmosphereKeyHours = { 0f, 4.5f, 5.25f, 8.5f, 11f, 15f, 17.25f, 19.75f, 21f, 24f };
        private static readonly DayPhase[] AtmosphereKeyPhases =
        {
            DayPhase.Night, DayPhase.Night,     // 00:00..04:30: ночь
            DayPhase.Morning, DayPhase.Morning, // 05:15..08:30: утро
            DayPhase.Day, DayPhase.Day,         // 11:00..15:00: день
            DayPhase.Evening, DayPhase.Evening, // 17:15..19:45: вечер
            DayPhase.Night, DayPhase.Night,     // 21:00..24:00: ночь
        };

        public static WorldClock Resolve()
        {
            // Uses the cached Instance, otherwise searches the scene and caches the result, which
            // is null if no clock exists.
            if (Instance != null) return Instance;
            Instance = FindFirstObjectByType<WorldClock>();
            return Instance;
        }
    }
}
