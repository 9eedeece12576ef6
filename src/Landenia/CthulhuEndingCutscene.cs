/*
 * Plays the ending cutscene the first time any ritual reports that growth has completed. It locks
 * the clock, the cameras and placement, hides the gameplay canvases, slides the letterbox bars in
 * with an unscaled DOTween sequence, moves the scene target to the grown creature and starts the
 * PlayableDirector from time zero. Timeline Signals call the public Timeline* methods to stop the
 * laser effects, swap the creature's material, make the ending panel clickable and load the main
 * menu. The `_running` flag shares state across these paths so that a second completion is
 * ignored. Awake must run before a cutscene starts, because it records the bars' shown positions.
 */
using DG.Tweening;
using RAID.Ralvelia;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace Landenia
{
    /// <summary>
    /// Запускает финальную катсцену, когда ритуал завершает выращивание Ктулху.
    /// Тайминг и камера задаются Signal-маркерами в PlayableAsset; сценовая точка переносится к фактическому Ктулху.
    /// </summary>
    [RequireComponent(typeof(PlayableDirector))]
    [DisallowMultipleComponent]
    public sealed class CthulhuEndingCutscene : MonoBehaviour
    {
        [Header("Timeline")]
        [SerializeField] private PlayableDirector _timeline;

        /// <summary>
        /// Moved in PrepareDynamicTarget when the cutscene starts. If it is left unassigned, the
        /// cutscene plays without moving anything.
        /// </summary>
        [Tooltip("Сценовая точка, которую код переносит к выращенному Ктулху. На неё можно нацелить катсценовую Cinemachine Camera.")]
        [SerializeField] private Transform _cutsceneTarget;

        [Header("Gameplay lock")]
        [SerializeField] private StrategyCameraController _cameraController;

        [Header("Cutscene UI")]
        [Tooltip("Корневой объект обычного игрового интерфейса. Его Canvas выключаются в момент начала катсцены, но EventSystem остаётся активным.")]
        [SerializeField] private GameObject _mainGameplayUi;
        [Tooltip("Объект с верхней и нижней чёрными полосами. Он включается в момент начала катсцены.")]
        [SerializeField] private GameObject _letterbox;
        /// <summary>
        /// The anchoredPosition each bar has in Awake counts as its shown position. The entrance
        /// starts each bar one bar-height outside that position.
        /// </summary>
        [SerializeField] private RectTransform _topLetterboxBar;
        [SerializeField] private RectTransform _bottomLetterboxBar;
        /// <summary>
        /// The minimum of 0.01 keeps the tween duration positive.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _letterboxEnterDuration = 1.5f;
        [SerializeField] private Ease _letterboxEnterEase = Ease.OutCubic;

        [Header("Dynamic Cthulhu")]
        [Tooltip("Материал применяется по Signal из Timeline.")]
        [SerializeField] private Material _finalMaterial;

        [Header("Final UI")]
        [Tooltip("Панель должна оставаться активной. Видимость настраивается через CanvasGroup в Timeline.")]
        [SerializeField] private GameObject _endingPanel;
        /// <summary>
        /// If this is unassigned, Awake takes the CanvasGroup from _endingPanel.
        /// </summary>
        [SerializeField] private CanvasGroup _endingCanvasGroup;
        [SerializeField] private TMP_Text _endingText;
        /// <summary>
        /// The message is written to _endingText only when it is not blank, so an empty value keeps
        /// whatever text the scene already holds.
        /// </summary>
        [SerializeField, TextArea(2, 5)] private string _endingMessage = "Ктулху пробудился.";
        [SerializeField] private Button _mainMenuButton;
        /// <summary>
        /// Passed to SceneLoadingService by ReturnToMainMenu. A blank name logs an error and loads
        /// nothing.
        /// </summary>
        [SerializeField] private string _mainMenuSceneName = "MainMenu";

        /// <summary>
        /// The ritual that raised the completion event. Before one arrives, the Signal methods do
        /// nothing, through the null-conditional calls.
        /// </summary>
        private CthulhuLaserRitual _activeRitual;
        private Sequence _letterboxSequence;
        /// <summary>
        /// Captured once in Awake, and every entrance tweens back to these values.
        /// </summary>
        private Vector2 _topBarShownPosition;
        private Vector2 _bottomBarShownPosition;
        /// <summary>
        /// Set on the first completion and never cleared. Later completion events are therefore
        /// ignored, and OnTimelineStopped reacts only once a cutscene has begun.
        /// </summary>
        private bool _running;

        private void Awake()
        {
            // Falls back to the PlayableDirector that RequireComponent guarantees on this object.
            if (_timeline == null)
            {
                _timeline = GetComponent<PlayableDirector>();
            }

            if (_cameraController == null)
            {
                _cameraController = FindAnyObjectByType<StrategyCameraController>();
            }

            if (_timeline != null)
            {
                // Unscaled game time keeps the timeline advancing even when Time.timeScale is
                // zero.
                _timeline.playOnAwake = false;
                _timeline.timeUpdateMode = DirectorUpdateMode.UnscaledGameTime;
                // Stop resets the director in case it had already started, so that playback begins
                // only in OnGrowthCompleted.
                _timeline.Stop();
            }

            if (_endingCanvasGroup == null && _endingPanel != null)
            {
                _endingCanvasGroup = _endingPanel.GetComponent<CanvasGroup>();
            }

            // CanvasGroup внутри включённого Canvas управляет кликами.
            if (_endingPanel != null)
            {
                // The panel stays active but hidden: alpha 0 with raycasts off. This lets the
                // timeline fade the CanvasGroup in later without reactivating the object.
                _endingPanel.SetActive(true);
            }

            if (_endingCanvasGroup != null)
            {
                _endingCanvasGroup.alpha = 0f;
                _endingCanvasGroup.interactable = false;
                _endingCanvasGroup.blocksRaycasts = false;
            }

            if (_endingText != null && !string.IsNullOrWhiteSpace(_endingMessage))
            {
                _endingText.text = _endingMessage;
            }

            if (_mainMenuButton != null)
            {
                // Stays disabled until EnableEndingInteraction runs, so the menu cannot be
                // triggered mid-cutscene.
                _mainMenuButton.interactable = false;
            }

            // Must run before the letterbox is deactivated, so the bars' authored positions are
            // recorded.
            CaptureLetterboxShownPositions();

            if (_letterbox != null)
            {
                _letterbox.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // The event is static, so this instance hears growth completion from every ritual.
            // OnDisable removes the handler again.
            CthulhuLaserRitual.AnyGrowthCompleted += OnGrowthCompleted;

            if (_timeline != null)
            {
                _timeline.stopped += OnTimelineStopped;
            }

            if (_mainMenuButton != null)
            {
                _mainMenuButton.onClick.AddListener(ReturnToMainMenu);
            }
        }

        private void OnDisable()
        {
            // Kills any running bar tween so it does not keep animating while this component is
            // disabled.
            _letterboxSequence?.Kill();
            CthulhuLaserRitual.AnyGrowthCompleted -= OnGrowthCompleted;

            if (_timeline != null)
            {
                _timeline.stopped -= OnTimelineStopped;
            }

            if (_mainMenuButton != null)
            {
                _mainMenuButton.onClick.RemoveListener(ReturnToMainMenu);
            }
        }

        /// <summary>
        /// The order matters: gameplay is locked and the target is placed before the director
        /// plays, so the first evaluated frame already sees the frozen world and the moved target.
        /// </summary>
        private void OnGrowthCompleted(CthulhuLaserRitual ritual)
        {
            if (_running || ritual == null)
            {
                return;
            }

            _running = true;
            _activeRitual = ritual;
            LockGameplay();
            PrepareDynamicTarget(ritual);
            PrepareEndingPanelAsInputBlocker();

            // Without a Timeline asset, the code skips straight to an interactive ending panel, so
            // the player still gets a way back to the menu.
            if (_timeline == null || _timeline.playableAsset == null)
            {
                Debug.LogError("[Cthulhu ending] В PlayableDirector не назначен Timeline Asset.", this);
                EnableEndingInteraction();
                return;
            }

            // Rewinding and calling Evaluate apply the frame-zero values of every track before
            // Play, so no stale pose shows for one frame.
            _timeline.time = 0d;
            _timeline.Evaluate();
            _timeline.Play();
        }

        private void LockGameplay()
        {
            // Each step tolerates a missing object, so a scene without a clock, placement or
            // camera still runs the cutscene.
            WorldClock.Resolve()?.SetPaused(true);
            SetCutsceneUiState();

            if (_cameraController == null)
            {
                _cameraController = FindAnyObjectByType<StrategyCameraController>();
            }

            _cameraController?.SetInputLocked(true);

            PlacementController placement = FindAnyObjectByType<PlacementController>();
            placement?.CancelActivePlacement();

            // Only active CameraController objects are found, and each one has interaction turned
            // off.
            CameraController[] cameras = FindObjectsByType<CameraController>(FindObjectsInactive.Exclude);
            for (int i = 0; i < cameras.Length; i++)
            {
                cameras[i].SetInteractionState(false);
            }

            DayNightModule[] dayNight = FindObjectsByType<DayNightModule>(FindObjectsInactive.Exclude);
            for (int i = 0; i < dayNight.Length; i++)
            {
                // Disabling the DayNightModule components stops them updating for the rest of the
                // scene, because nothing here re-enables them.
                dayNight[i].enabled = false;
            }
        }


        private void SetCutsceneUiState()
        {
            if (_mainGameplayUi != null)
            {
                // If the letterbox or the ending panel sits under the main UI root, disabling
                // those canvases would hide them too. In that case the code only logs an error and
                // leaves the main UI visible.
                bool cutsceneUiIsInsideMainUi = (_letterbox != null && _letterbox.transform.IsChildOf(_mainGameplayUi.transform)) || (_endingPanel != null && _endingPanel.transform.IsChildOf(_mainGameplayUi.transform));
                if (cutsceneUiIsInsideMainUi)
                {
                    Debug.LogError("[Cthulhu ending] Катсценовый UI находится внутри Main Gameplay UI. Если выключить этот корень, полоски или финальная панель тоже пропадут.", this);
                }
                else
                {
                    // Passing true includes inactive children, so canvases on currently hidden
                    // objects are disabled as well and stay off if those objects are shown later.
                    Canvas[] uiCanvases = _mainGameplayUi.GetComponentsInChildren<Canvas>(true);
                    if (uiCanvases.Length == 0)
                    {
                        Debug.LogWarning("[Cthulhu ending] В Main Gameplay UI не найдено ни одного Canvas.", this);
                    }

                    for (int i = 0; i < uiCanvases.Length; i++)
                    {
                        uiCanvases[i].enabled = false;
                    }
                }
            }

            if (_letterbox != null)
            {
                _letterbox.SetActive(true);
                // The letterbox is activated first so its RectTransforms have sizes before the
                // entrance reads their heights.
                PlayLetterboxEntrance();
            }
        }

        private void CaptureLetterboxShownPositions()
        {
            if (_topLetterboxBar != null)
            {
                _topBarShownPosition = _topLetterboxBar.anchoredPosition;
            }

            if (_bottomLetterboxBar != null)
            {
                _bottomBarShownPosition = _bottomLetterboxBar.anchoredPosition;
            }
        }

        private void PlayLetterboxEntrance()
        {
            // Both bars are required, because the two tweens run as one joined sequence.
            if (_topLetterboxBar == null || _bottomLetterboxBar == null)
            {
                Debug.LogWarning("[Cthulhu ending] Letterbox включён, но ссылки на верхнюю или нижнюю полосу не назначены.", this);
                return;
            }

            // Overlay Canvas может обработать SetActive в том же кадре, что и PlayableDirector.
            // Принудительное обновление устраняет "рывок" размера полос до их первого отображения.
            Canvas.ForceUpdateCanvases();
            // Kills an earlier sequence before the start positions are reassigned, so two tweens
            // never fight over the same bars.
            _letterboxSequence?.Kill();

            // Mathf.Max with 1 keeps a nonzero offset if a bar's rect has no height yet. For
            // example, a top bar 120 high shown at (0, 0) starts at (0, 120) and eases back to (0,
            // 0) over 1.5 seconds.
            float topHeight = Mathf.Max(1f, _topLetterboxBar.rect.height);
            float bottomHeight = Mathf.Max(1f, _bottomLetterboxBar.rect.height);
            _topLetterboxBar.anchoredPosition = _topBarShownPosition + Vector2.up * topHeight;
            _bottomLetterboxBar.anchoredPosition = _bottomBarShownPosition + Vector2.down * bottomHeight;

            // SetUpdate(true) runs the sequence on unscaled time, like the director. SetLink kills
            // the sequence if the letterbox object is destroyed.
            _letterboxSequence = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(_letterbox, LinkBehaviour.KillOnDestroy);
            // Join places both bar tweens at the start of the sequence, so the top and bottom bars
            // move together.
            _letterboxSequence.Join(_topLetterboxBar
                .DOAnchorPos(_topBarShownPosition, _letterboxEnterDuration)
                .SetEase(_letterboxEnterEase));
            _letterboxSequence.Join(_bottomLetterboxBar
                .DOAnchorPos(_bottomBarShownPosition, _letterboxEnterDuration)
                .SetEase(_letterboxEnterEase));
        }

        private void PrepareDynamicTarget(CthulhuLaserRitual ritual)
        {
            if (_cutsceneTarget == null)
            {
                return;
            }

            // The position comes from CutsceneLookPoint, which is the shown monster when there is
            // one. The rotation comes from the ritual root instead.
            Transform lookPoint = ritual.CutsceneLookPoint;
            _cutsceneTarget.SetPositionAndRotation(lookPoint.position, ritual.transform.rotation);
        }

        private void PrepareEndingPanelAsInputBlocker()
        {
            // Финальная панель, вместе со своим RectTransform, включается сразу.
            // Пока alpha = 0, она блокирует случайные клики по интерфейсу во время катсцены.
            if (_endingPanel != null)
            {
                _endingPanel.SetActive(true);
            }

            if (_endingCanvasGroup == null)
            {
                return;
            }

            _endingCanvasGroup.alpha = 0f;
            _endingCanvasGroup.interactable = false;
            // Unlike the setup in Awake, raycasts are blocked here while the panel is still
            // invisible.
            _endingCanvasGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Called from a Timeline Signal. It does nothing until a ritual has completed.
        /// </summary>
        public void TimelineStopLaserFx()
        {
            _activeRitual?.StopLaserFx();
        }

        public void TimelineApplyFinalMaterial()
        {
            _activeRitual?.ApplyFinalMaterial(_finalMaterial);
        }

        /// <summary>
        /// Wrappers let Signal receivers reach the private behaviour in EnableEndingInteraction.
        /// </summary>
        public void TimelineEnableEndingInteraction()
        {
            EnableEndingInteraction();
        }

        /// <summary>
        /// Signal entry for leaving the scene. It behaves the same as a click on the menu button.
        /// </summary>
        public void TimelineReturnToMainMenu()
        {
            ReturnToMainMenu();
        }

        private void OnTimelineStopped(PlayableDirector director)
        {
            // The `_running` check ignores director stops that happen before any cutscene, and the
            // director check ignores other directors.
            if (_running && director == _timeline)
            {
                EnableEndingInteraction();
            }
        }

        /// <summary>
        /// Can run more than once, from a Signal and again when the director stops. Each step only
        /// sets values, so repeating it changes nothing further.
        /// </summary>
        private void EnableEndingInteraction()
        {
            if (_endingText != null && !string.IsNullOrWhiteSpace(_endingMessage))
            {
                _endingText.text = _endingMessage;
            }

            if (_endingCanvasGroup != null)
            {
                // alpha настраивается дорожкой Timeline.
                _endingCanvasGroup.blocksRaycasts = true;
                _endingCanvasGroup.interactable = true;
            }

            if (_mainMenuButton != null)
            {
                _mainMenuButton.interactable = true;
            }
        }

        private void ReturnToMainMenu()
        {
            if (string.IsNullOrWhiteSpace(_mainMenuSceneName))
            {
                Debug.LogError("[Cthulhu ending] Не задано имя сцены главного меню.", this);
                return;
            }

            // The second argument is the message passed to the loading service alongside the scene
            // name.
            SceneLoadingService.Load(_mainMenuSceneName, "Возврат в меню…");
        }
    }
}
