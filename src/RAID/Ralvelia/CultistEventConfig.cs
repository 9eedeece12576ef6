/*
 * Holds the inspector-tuned data for the cultist story events: the day and delay for the intro,
 * open-room counts for the green, blue and violet lasers, a prestige-point count for the red one,
 * the laser PlaceableData handed out as rewards, the dialogue text and optional FMOD voice events.
 * Getters clamp the raw serialized numbers to their lower bounds. The Get methods map a
 * CultistEventId to the matching field, so callers can look up text, voice, reward and room
 * threshold by id alone. Ids with no matching entry fall back to an empty string, a default
 * EventReference, null or int.MaxValue.
 */
using Landenia;
using FMODUnity;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Балансные числа и тексты диалогов культиста для <see cref="CultistEventManager"/>.
    ///
    /// Числа сгруппированы по триггеру (день/комнаты/престиж). Тексты диалогов — TextArea прямо в инспекторе,
    /// чтобы баланс и нарратив читались вместе. FMOD-ссылки тоже сюда — есть
    /// возможность легко поменять voice-asset под новый язык или озвучку без правок кода.
    /// </summary>
    [CreateAssetMenu(fileName = "CultistEventConfig", menuName = "RAID/Ralvelia/Cultist Event Config", order = 60)]
    public sealed class CultistEventConfig : ScriptableObject
    {
        [Header("Portrait")]
        [SerializeField] private Sprite _cultistPortrait;

        [Header("Triggers (balance)")]
        [Tooltip("Игровой день (1-based), с которого стартует отсчёт Intro.")]
        [SerializeField, Min(1)] private int _introDay = 3;
        [Tooltip("Задержка в игровых секундах после наступления Intro-дня. Сутки = 86400.")]
        [SerializeField, Min(0f)] private float _introDelayGameSeconds = 1800;
        /// <summary>
        /// Defaults rise 6, 13, 20 so the lasers come in order as rooms open, but nothing here
        /// enforces that order if the values are edited.
        /// </summary>
        [SerializeField, Min(1)] private int _greenLaserOpenRooms = 6;
        [SerializeField, Min(1)] private int _blueLaserOpenRooms = 13;
        [SerializeField, Min(1)] private int _violetLaserOpenRooms = 20;
        /// <summary>
        /// Unlike the room counts, this allows 0, because RedLaserPrestigePoints clamps to 0 rather
        /// than 1.
        /// </summary>
        [SerializeField, Min(0)] private int _redLaserPrestigePoints = 10000;

        [Header("Shop unlocks (PlaceableData лазеров)")]
        [SerializeField] private PlaceableData _greenLaser;
        [SerializeField] private PlaceableData _blueLaser;
        [SerializeField] private PlaceableData _violetLaser;
        [SerializeField] private PlaceableData _redLaser;

        /// <summary>
        /// Each text is returned by GetDialogue for its id; the TextArea sizes only affect how the
        /// field is drawn in the inspector.
        /// </summary>
        [Header("Dialogue")]
        [SerializeField, TextArea(6, 16)] private string _introText = "Кто я? Моё имя не важно. Но мой дедушка когда-то владел этим особняком. Давно, ещё до того, как здесь открыли лабораторию. Нет, что вы, у меня к вам никаких претензий - наоборот, я даже рад, что сейчас в этом особняке снова кипит жизнь. Более того, я хочу вам помочь достигнуть невиданных прежде высот в вашем искусстве. Сотворить нечто поистинне... Божественное.\n\nМой дедушка пытался проводить здесь свои эксперименты. Но у него не вышло. Его знаний и умений не хватило для того, чтобы создать что-то настолько неописуемое. Однако у вас, с вашим умом и вашими технологиями, мне кажется, есть шанс.\n\nОстройте лабораторию, и наладьте производственный процесс - для этого проекта понадобятся циклопические производственные мощности. Я же тем временем постараюсь изучить, что уже успел выяснить мой дедушка, и восстановить собранное им оборудование. Ещё увидимся...";
        [SerializeField, TextArea(4, 12)] private string _greenLaserText = "Я вижу, вы немалого добились с момента нашей последней встречи! Но и я не терял времени даром. Мой дедушка, похоже, использовал особые кристаллы для создания не менее особых лазеров... Мне удалось восстановить один из них. Возьмите эти чертежи - с вашим талантом, вам не составит труда построить и установить его. Думаю, вы сами поймёте, в каком помещении...\n\nЯ продолжу свои изыскания среди записей дедушки. А вы же продолжайте расширять производственные мощности. Нам предстоит ещё много работы.";
        [SerializeField, TextArea(4, 12)] private string _blueLaserText = "Рад видеть старых знакомых в добром здравии! А я к вам не с пустыми руками. Мои исследования оказались даже интереснее, чем я ожидал - изучать записи дедушки порой напоминает погружение в непроглядную пучину безумия. Это так... Будоражит...\n\nЯ воссоздал чертежи ещё одного лазера, и схему создания кристалла в нём. Берите их. И продолжайте развивать ваши лаборатории. Скоро, совсем скоро, мы сумеем воплотить нечто великое... Ужасное. Но великое.";
        [SerializeField, TextArea(4, 12)] private string _violetLaserText = "И вот, мы встретились вновь! Вы рады мне? Разумеется, я зашёл не просто так - я с новыми чертежами, третьего лазера. Берите. И не обращайте внимания на кровь на чертежах... Так надо.\n\nОсталось воссоздать всего один лазер - однако это будет сложнее, чем с предыдущими. Мне неизбежно понадобится помощь... скажем так, одной посторонней организации. А они согласятся только если сочтут, что тот, кто будет проводить эксперимент, достоин этого. Вы должны показать свою крутость, своё величие, свой статус. И тогда, нам в руки попадут и ключ, и врата.";
        [SerializeField, TextArea(3, 10)] private string _redLaserText = "Наконец! У нас получилось! Я достал чертежи последнего, четвёртого лазера! Поверить не могу, что всё вышло! Осталось дело за малым... Постройте последний лазер, и установите вместе с остальными! Запускайте процесс...\n\nВы готовы к ЕГО пробуждению?";

        /// <summary>
        /// Each voice slot is optional; GetVoice returns whatever reference is stored, including an
        /// empty one.
        /// </summary>
        [Header("FMOD Voice (опционально)")]
        [Tooltip("FMOD: event:/Gameplay/Voice/... Пусто — без озвучки.")]
        [SerializeField] private EventReference _introVoice;

        [Tooltip("FMOD: event:/Gameplay/Voice/... Пусто — без озвучки.")]
        [SerializeField] private EventReference _greenLaserVoice;

        [Tooltip("FMOD: event:/Gameplay/Voice/... Пусто — без озвучки.")]
        [SerializeField] private EventReference _blueLaserVoice;

        [Tooltip("FMOD: event:/Gameplay/Voice/... Пусто — без озвучки.")]
        [SerializeField] private EventReference _violetLaserVoice;

        [Tooltip("FMOD: event:/Gameplay/Voice/... Пусто — без озвучки.")]
        [SerializeField] private EventReference _redLaserVoice;

        public Sprite CultistPortrait => _cultistPortrait;
        /// <summary>
        /// The getters repeat the inspector Min bounds, so a lower value stored in the asset reads
        /// as the bound; for example, an _introDay of 0 reads as 1.
        /// </summary>
        public int IntroDay => Mathf.Max(1, _introDay);
        public float IntroDelayGameSeconds => Mathf.Max(0f, _introDelayGameSeconds);
        public int GreenLaserOpenRooms => Mathf.Max(1, _greenLaserOpenRooms);
        public int BlueLaserOpenRooms => Mathf.Max(1, _blueLaserOpenRooms);
        public int VioletLaserOpenRooms => Mathf.Max(1, _violetLaserOpenRooms);
        public int RedLaserPrestigePoints => Mathf.Max(0, _redLaserPrestigePoints);
        public PlaceableData GreenLaser => _greenLaser;
        public PlaceableData BlueLaser => _blueLaser;
        public PlaceableData VioletLaser => _violetLaser;
        public PlaceableData RedLaser => _redLaser;

        /// <summary>
        /// Intro and the four lasers each have a text; any other id yields string.Empty rather than
        /// null.
        /// </summary>
        public string GetDialogue(CultistEventId id) => id switch
        {
            CultistEventId.Intro => _introText,
            CultistEventId.GreenLaser => _greenLaserText,
            CultistEventId.BlueLaser => _blueLaserText,
            CultistEventId.VioletLaser => _violetLaserText,
            CultistEventId.RedLaser => _redLaserText,
            _ => string.Empty,
        };

        /// <summary>
        /// Any id outside the five known events gets a default EventReference.
        /// </summary>
        public EventReference GetVoice(CultistEventId id) => id switch
        {
            CultistEventId.Intro => _introVoice,
            CultistEventId.GreenLaser => _greenLaserVoice,
            CultistEventId.BlueLaser => _blueLaserVoice,
            CultistEventId.VioletLaser => _violetLaserVoice,
            CultistEventId.RedLaser => _redLaserVoice,
            _ => default,
        };

        /// <summary>
        /// Intro has no case here, so it yields null: only the four laser events carry a shop
        /// reward.
        /// </summary>
        public PlaceableData GetLaserReward(CultistEventId id) => id switch
        {
            CultistEventId.GreenLaser => _greenLaser,
            CultistEventId.BlueLaser => _blueLaser,
            CultistEventId.VioletLaser => _violetLaser,
            CultistEventId.RedLaser => _redLaser,
            _ => null,
        };

        /// <summary>
        /// Only green, blue and violet are gated by open rooms. Intro, RedLaser and any other id
        /// get int.MaxValue, a room count that cannot be reached in practice; the red laser has its
        /// own prestige threshold in RedLaserPrestigePoints.
        /// </summary>
        public int GetRoomThreshold(CultistEventId id) => id switch
        {
            CultistEventId.GreenLaser => GreenLaserOpenRooms,
            CultistEventId.BlueLaser => BlueLaserOpenRooms,
            CultistEventId.VioletLaser => VioletLaserOpenRooms,
            _ => int.MaxValue, 
        };
    }
}
