/*
 * A ScriptableObject asset holding everything for a one-time assistant hint: the game day it fires
 * on, a delay in game seconds, the portrait and name, the spoken intro lines and the recap title
 * and cards. The public getters clean up the serialized values, clamping the day and delay and
 * falling back to defaults for blank strings. They return an empty array instead of a null or
 * empty one, so callers need no null checks. AssistantSpeechLine keeps each line's text and voice
 * event together, and its static helpers pull all texts, or one voice by index, out of an array.
 */
using FMODUnity;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Напоминание игроку в начале заданного игрового дня.
    /// </summary>
    [CreateAssetMenu(fileName = "AssistantDayHintConfig", menuName = "RAID/Ralvelia/Assistant Day Hint Config", order = 71)]
    public sealed class AssistantDayHintConfig : ScriptableObject
    {
        /// <summary>
        /// The day is 1-based. [Min(1)] only guards the inspector, so TriggerDay clamps it again
        /// when read.
        /// </summary>
        [Header("Trigger")]
        [Tooltip("Игровой день (1-based), с которого показывается подсказка.")]
        [Min(1)]
        [SerializeField] private int _triggerDay = 2;

        /// <summary>
        /// The service subtracts the clock's game-time delta from this each frame, so real time
        /// spent paused does not count.
        /// </summary>
        [Tooltip("Задержка после наступления дня, сек игрового времени. 0 — сразу.")]
        [Min(0f)]
        [SerializeField] private float _triggerDelayGameSeconds = 8f;

        [Header("Assistant")]
        [SerializeField] private Sprite _assistantPortrait;

        [SerializeField] private string _assistantName = "Игорь";

        /// <summary>
        /// Each default line pairs its text with a default-constructed EventReference. The service
        /// shows these in array order, one page each, and the last page leads to the recap.
        /// </summary>
        [Header("Speech — modal (текст + FMOD в одной строке)")]
        [SerializeField] private AssistantSpeechLine[] _introLines =
        {
            new AssistantSpeechLine(
                "Шеф, на второй день пора расширять арсенал! Помимо обычного выращивания, у нас есть селекция и мутация.",
                new EventReference()),
            new AssistantSpeechLine(
                "Селекция открывает совершенно новые виды монстров. Мутация добавляет новые свойства уже знакомым видам.",
                new EventReference()),
            new AssistantSpeechLine(
                "Сейчас покажу главное — запомните!",
                new EventReference()),
        };

        [Header("Recap")]
        [SerializeField] private string _recapTitle = "Селекция и мутация";

        /// <summary>
        /// Each default card passes null as its third constructor argument. The whole array goes to
        /// the recap panel in one call after the intro pages.
        /// </summary>
        [SerializeField] private TutorialRecapCardData[] _recapCards =
        {
            new TutorialRecapCardData(
                "Селекция",
                "В Селекционной комнате вы выбираете двух разных доноров — Источник и Антипод — и по одному гену у каждого.\n\nРезультат определяется сразу по таблицам. После доставки доноров со склада запускается таймер, и открывается новый вид монстра.",
                null),
            new TutorialRecapCardData(
                "Мутация",
                "В Генетической лаборатории монстр сохраняет вид, но получает новые свойства и эффекты.\n\nНужны донор, жертва, изученная мутация и генетик. Часть мутагенов открывается за Очки Понтов.",
                null),
            new TutorialRecapCardData(
                "Лаборатории",
                "Селекционная комната требует селекционера, генетическая — генетика.\n\nВторой сотрудник той же специализации ускоряет процесс. Откройте комнаты, поставьте оборудование и наймите нужных специалистов.",
                null),
        };

        /// <summary>
        /// A serialized 0 or -3 reads as 1.
        /// </summary>
        public int TriggerDay => Mathf.Max(1, _triggerDay);

        /// <summary>
        /// A negative serialized value reads as 0, which the service treats as showing at once with
        /// no countdown.
        /// </summary>
        public float TriggerDelayGameSeconds => Mathf.Max(0f, _triggerDelayGameSeconds);

        public Sprite AssistantPortrait => _assistantPortrait;

        /// <summary>
        /// Имя ассистента под портретом в modal-подсказках.
        /// </summary>
        public string AssistantName =>
            !string.IsNullOrWhiteSpace(_assistantName) ? _assistantName : "Игорь";

        /// <summary>
        /// This returns the serialized array itself, not a copy, so changing its elements changes
        /// the asset. When it is empty, the service skips straight to the recap.
        /// </summary>
        public AssistantSpeechLine[] IntroLines =>
            _introLines != null && _introLines.Length > 0
                ? _introLines
                : System.Array.Empty<AssistantSpeechLine>();

        /// <summary>
        /// A whitespace-only title falls back to the default, and a real title is trimmed, so "
        /// Title  " becomes "Title". The name getter above does not trim.
        /// </summary>
        public string RecapTitle =>
            !string.IsNullOrWhiteSpace(_recapTitle) ? _recapTitle.Trim() : "Запомните";

        /// <summary>
        /// The same fallback as IntroLines: a null or zero-length array reads as a shared empty
        /// array.
        /// </summary>
        public TutorialRecapCardData[] RecapCards =>
            _recapCards != null && _recapCards.Length > 0
                ? _recapCards
                : System.Array.Empty<TutorialRecapCardData>();
    }

    /// <summary>
    /// Одна строка ассистента: текст в окне и его озвучка — вместе, без отдельных индексов.
    /// </summary>
    [System.Serializable]
    public struct AssistantSpeechLine
    {
        [TextArea(2, 6)]
        [SerializeField] private string _text;

        [Tooltip("FMOD: event:/Gameplay/Voice/Igor/igor_N. Пусто — без озвучки.")]
        [SerializeField] private EventReference _voice;

        /// <summary>
        /// A default struct, or an array element never assigned, has null _text, and this reads it
        /// as an empty string.
        /// </summary>
        public string Text => _text ?? string.Empty;

        public EventReference Voice => _voice;

        public AssistantSpeechLine(string text, EventReference voice = default)
        {
            // The constructor also turns null into empty, so both paths give the same Text.
            _text = text ?? string.Empty;
            _voice = voice;
        }

        /// <summary>Тексты строк без озвучки.</summary>
        public static string[] Texts(AssistantSpeechLine[] lines)
        {
            // A null or empty input gives an empty array rather than null.
            if (lines == null || lines.Length == 0)
            {
                return System.Array.Empty<string>();
            }

            string[] texts = new string[lines.Length];
            // Order is kept, so texts[i] always belongs to lines[i].
            for (int i = 0; i < lines.Length; i++)
            {
                texts[i] = lines[i].Text;
            }

            return texts;
        }

        public static EventReference VoiceAt(AssistantSpeechLine[] lines, int index)
        {
            // An out-of-range index returns a default EventReference instead of throwing. For
            // example, index 3 with three lines gives default.
            if (lines == null || index < 0 || index >= lines.Length)
            {
                return default;
            }

            return lines[index].Voice;
        }
    }
}
