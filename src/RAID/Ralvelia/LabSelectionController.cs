/*
 * Drives the selection lab screen. Opening locks camera input, shows the lab canvas and routes
 * flask clicks back here; closing hides the UI, waits for the camera pull-back through a callback
 * or by polling in Update, and then clears state. Two non-mutation flasks, picked by side names
 * and a score, each hold a monster and a selected gene. Every change to them recalculates a
 * predicted result monster from a recipe table, which is loaded lazily from a CSV TextAsset or a
 * Resources fallback. The prediction, whether that result is already unlocked, and stockman
 * availability gate StartProduction, which hands off to the production controller and then locks
 * gene editing until a reset, a delivery cancel or a later Open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landenia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// IsOpen stays true from Open until the pull-back finishes, while _isClosing marks the
    /// pull-back itself, so IsLabUiActive is true only between Open and the start of Close.
    /// IsGeneEditLocked survives a close.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabSelectionController : MonoBehaviour
    {
        /// <summary>
        /// Any reference left empty is looked up in the scene, by OnValidate in the editor and
        /// again in Awake.
        /// </summary>
        [SerializeField] private LabInteractionController _interaction;
        [SerializeField] private StrategyCameraController _cameraController;
        [SerializeField] private LabMonsterListController _monsterList;
        [SerializeField] private LabSelectionStartButton _startButton;
        /// <summary>
        /// Resolved to the first LabInteractable whose LabKind is Selection; the camera aligns to
        /// it after a monster is picked.
        /// </summary>
        [SerializeField] private LabInteractable _lab;
        /// <summary>
        /// When empty, this is found by one of three exact canvas names among all loaded canvases,
        /// including inactive ones.
        /// </summary>
        [SerializeField] private GameObject _canvasLab;
        [SerializeField] private Button _exitButtonLab;

        [Header("Production")]
        [SerializeField] private LabProductionController _productionController;

        [Header("Unlocked species")]
        [SerializeField] private LabMonsterUnlockRegistry _unlockRegistry;

        [Header("Recipes (config)")]
        [Tooltip("CSV TextAsset: Ген, Антиген, Результат. Если пусто — Resources/selection_recipes_config.")]
        [SerializeField] private TextAsset _recipesCsv;
        /// <summary>
        /// Both durations are clamped to at least 0.05 seconds in OnValidate; for example, 0
        /// becomes 0.05.
        /// </summary>
        [SerializeField] private float _exitPullDuration = 0.7f;
        [SerializeField] private float _alignDuration = 0.3f;

        /// <summary>
        /// Null until EnsureRecipesLoaded runs. Once set, even to an empty table, it is never
        /// reloaded.
        /// </summary>
        private LabSelectionRecipes _recipes;
        /// <summary>
        /// Not serialized, so it is only ever found by scene lookup, on demand.
        /// </summary>
        private LabMonsterGeneCatalog _geneCatalog;
        /// <summary>
        /// Cached flask pair. TryFindLeftRightColbs drops either one once it is disabled and
        /// searches again.
        /// </summary>
        private ColbSelectable _leftColb;
        private ColbSelectable _rightColb;
        /// <summary>
        /// These three fields are always reset together by ClearPrediction. A valid prediction
        /// always has a non-null result.
        /// </summary>
        private MonsterData _predictedResultMonster;
        private bool _isPredictionValid;
        private bool _isPredictedResultAlreadyOpened;
        private bool _isClosing;
        /// <summary>
        /// Handle to the pending ShowMonsterListNextFrame, so that at most one deferred list
        /// display is queued.
        /// </summary>
        private Coroutine _deferredMonsterListRoutine;

        public bool IsOpen { get; private set; }
        public bool IsGeneEditLocked { get; private set; }
        public bool IsLabUiActive => IsOpen && !_isClosing;

        private void OnValidate()
        {
            if (_interaction == null) _interaction = FindFirstObjectByType<LabInteractionController>();
            if (_cameraController == null) _cameraController = FindFirstObjectByType<StrategyCameraController>();
            if (_monsterList == null) _monsterList = FindFirstObjectByType<LabMonsterListController>();
            if (_startButton == null) _startButton = FindFirstObjectByType<LabSelectionStartButton>();
            if (_lab == null) _lab = Array.Find(FindObjectsByType<LabInteractable>(FindObjectsSortMode.None), l => l != null && l.LabKind == LabKind.Selection);
            if (_geneCatalog == null) _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            TryFindCanvasAndExit();
            _exitPullDuration = Mathf.Max(0.05f, _exitPullDuration);
            _alignDuration = Mathf.Max(0.05f, _alignDuration);
            TryFindLeftRightColbs(false);
            if (_productionController == null) _productionController = FindFirstObjectByType<LabProductionController>();
            if (_unlockRegistry == null) _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
        }

        private void Awake()
        {
            if (_interaction == null) _interaction = FindFirstObjectByType<LabInteractionController>();
            if (_cameraController == null) _cameraController = FindFirstObjectByType<StrategyCameraController>();
            if (_monsterList == null) _monsterList = FindFirstObjectByType<LabMonsterListController>();
            if (_startButton == null) _startButton = FindFirstObjectByType<LabSelectionStartButton>();
            if (_lab == null) _lab = Array.Find(FindObjectsByType<LabInteractable>(FindObjectsSortMode.None), l => l != null && l.LabKind == LabKind.Selection);
            if (_geneCatalog == null) _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            TryFindCanvasAndExit();
            TryFindLeftRightColbs(false);
            if (_productionController == null) _productionController = FindFirstObjectByType<LabProductionController>();
            if (_unlockRegistry == null) _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            // A missing or inactive start button is replaced by the first active and enabled one
            // in the scene; if none is active, the current value is kept.
            if (_startButton == null || !_startButton.isActiveAndEnabled)
            {
                LabSelectionStartButton[] startButtons = FindObjectsByType<LabSelectionStartButton>(FindObjectsSortMode.None);
                for (int i = 0; i < startButtons.Length; i++)
                {
                    if (startButtons[i] != null && startButtons[i].isActiveAndEnabled)
                    {
                        _startButton = startButtons[i];
                        break;
                    }
                }
            }
            if (_exitButtonLab != null)
            {
                // Clears code-added listeners first, so Close is registered only once.
                _exitButtonLab.onClick.RemoveAllListeners();
                _exitButtonLab.onClick.AddListener(Close);
            }
            // The table is loaded up front, so later lookups find it ready and return at once.
            EnsureRecipesLoaded();
            // The canvas starts hidden and is only shown by Open.
            if (_canvasLab != null && _canvasLab.activeSelf)
                _canvasLab.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_exitButtonLab != null)
                _exitButtonLab.onClick.RemoveListener(Close);
        }

        /// <summary>
        /// Finds the canvas by name, then looks for its exit button as a direct child named
        /// ExitButtonLab, falling back to ExitButton. Lookup stops if the button is already set or
        /// no canvas exists.
        /// </summary>
        private void TryFindCanvasAndExit()
        {
            if (_canvasLab == null)
            {
                Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
                for (int i = 0; i < canvases.Length; i++)
                {
                    Canvas canvas = canvases[i];
                    // FindObjectsOfTypeAll also returns prefab assets; requiring a valid scene
                    // keeps only objects that live in a scene.
                    if (canvas == null || !canvas.gameObject.scene.IsValid())
                        continue;

                    string canvasName = canvas.name;
                    if (canvasName == "-----[Canvas-Lab]" || canvasName == "Canvas-Lab" || canvasName == "Canvas Lab")
                    {
                        _canvasLab = canvas.gameObject;
                        break;
                    }
                }
            }

            if (_exitButtonLab != null || _canvasLab == null)
                return;

            Transform exitTransform = _canvasLab.transform.Find("ExitButtonLab");
            if (exitTransform == null)
                exitTransform = _canvasLab.transform.Find("ExitButton");
            if (exitTransform != null)
                _exitButtonLab = exitTransform.GetComponent<Button>();
        }

        private void Update()
        {
            // While closing, close is finalized as soon as the camera releases input, or right
            // away if there is no camera.
            if (_isClosing)
            {
                if (_cameraController == null || !_cameraController.IsInputLocked)
                    FinalizeCloseAfterPullBack();
                return;
            }

            if (!IsOpen || Keyboard.current == null)
                return;

            if (!Keyboard.current.escapeKey.wasPressedThisFrame)
                return;

            // Escape first backs out of the monster list, and only closes the lab once the list is
            // hidden.
            if (_monsterList != null && _monsterList.IsVisible)
            {
                _monsterList.TryHandleBack();
                return;
            }

            Close();
        }

        /// <summary>
        /// The exclusivity hub is notified before any state changes. A gene edit lock is cleared
        /// here only when no production controller exists or it is not busy.
        /// </summary>
        public void Open()
        {
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.Lab);
            IsOpen = true;
            _isClosing = false;
            if (IsGeneEditLocked)
            {
                if (_productionController == null) _productionController = FindFirstObjectByType<LabProductionController>();
                if (_productionController == null || !_productionController.IsBusy)
                    IsGeneEditLocked = false;
            }
            // Input is locked, the canvas shown and flask clicks routed to OnColbSelected before
            // the prediction is rebuilt. The start button refreshes last, so any prediction state
            // it reads is current.
            _cameraController?.SetInputLocked(true);
            SetLabCanvasVisible(true);
            _interaction?.EnterLabSelectionMode(OnColbSelected);
            _monsterList?.Hide(false);
            RefreshAllPersistentGenePickers();
            RecalculatePrediction();
            _startButton?.RefreshVisibility();
        }

        public void Close()
        {
            // Repeated calls are ignored, both after closing and during the pull-back, because
            // IsOpen stays true until finalizing.
            if (!IsOpen || _isClosing)
                return;

            _isClosing = true;
            HideAllLabUi();
            CancelDeferredMonsterList();
            SetLabCanvasVisible(false);
            _interaction?.ExitLabSelectionMode();
            LabInteractionController.ForceClearAllColbOutlines();

            // Without a camera, close is finalized right away instead of after the pull-back
            // animation.
            if (_cameraController != null)
                _cameraController.ExitFocusPullBack(_exitPullDuration, FinalizeCloseAfterPullBack);
            else
                FinalizeCloseAfterPullBack();
        }

        /// <summary>
        /// Repeats the UI hiding in case anything was shown during the pull-back, then drops the
        /// prediction. The gene edit lock is left untouched.
        /// </summary>
        private void FinalizeCloseAfterPullBack()
        {
            IsOpen = false;
            _isClosing = false;
            HideAllLabUi();
            SetLabCanvasVisible(false);
            LabInteractionController.ForceClearAllColbOutlines();
            ClearPrediction();
        }

        /// <summary>
        /// The prediction is kept while locked, so the result being produced can still be read
        /// through PredictedResultMonster.
        /// </summary>
        public void LockGeneEditing()
        {
            IsGeneEditLocked = true;
            HideAllGenePickers();
            _monsterList?.Hide(false);
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            _startButton?.RefreshVisibility();
        }

        public void UnlockAfterDeliveryCancel()
        {
            IsGeneEditLocked = false;
            RecalculatePrediction();
            // The pickers are refreshed only while the lab is in use; otherwise everything is
            // hidden so nothing appears over a closed lab.
            if (IsLabUiActive)
            {
                RefreshAllPersistentGenePickers();
                _startButton?.RefreshVisibility();
            }
            else
                HideAllLabUi();
        }

        /// <summary>
        /// Empties both flasks and clears the prediction so a new research can begin. The UI
        /// follows the same active-or-hidden rule as UnlockAfterDeliveryCancel.
        /// </summary>
        public void ResetResearchAfterProduction()
        {
            IsGeneEditLocked = false;
            ClearPrediction();
            TryFindLeftRightColbs(false);
            _leftColb?.ClearMonster();
            _rightColb?.ClearMonster();
            _monsterList?.Hide(false);
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            if (IsLabUiActive)
            {
                RefreshAllPersistentGenePickers();
                _startButton?.RefreshVisibility();
            }
            else
                HideAllLabUi();
        }

        public void StartProduction(ColbSelectable sourceColb, ColbSelectable antipodeColb)
        {
            // Checks run in order: prediction gate, controller present, controller idle. Editing
            // is locked only when the controller reports that production actually started.
            if (!CanStartSelection)
                return;
            if (_productionController == null)
                _productionController = FindFirstObjectByType<LabProductionController>();
            if (_productionController == null)
                return;
            if (_productionController.IsBusy)
                return;
            if (!_productionController.StartProductionIfPossible(_predictedResultMonster, sourceColb, antipodeColb, this))
                return;
            LockGeneEditing();
        }

        private void HideAllLabUi()
        {
            _monsterList?.Hide(false);
            HideAllGenePickers();
            _startButton?.ForceHide();
        }

        /// <summary>
        /// Showing the canvas also restores a collapsed scale. For example, 0.005 on each axis
        /// gives sqrMagnitude 0.000075, which is below 0.0001, so the scale resets to one.
        /// </summary>
        private void SetLabCanvasVisible(bool visible)
        {
            if (_canvasLab == null)
                return;

            _canvasLab.SetActive(visible);
            if (visible)
            {
                Transform t = _canvasLab.transform;
                if (t.localScale.sqrMagnitude < 0.0001f)
                    t.localScale = Vector3.one;
            }
        }

        private void OnColbSelected(ColbSelectable colb)
        {
            // A null flask means deselection: any queued list is cancelled, the list hidden and
            // the pickers refreshed.
            if (colb == null)
            {
                CancelDeferredMonsterList();
                _monsterList?.Hide(false);
                RefreshAllPersistentGenePickers();
                return;
            }

            // Mutation flasks and clicks made while editing is locked are ignored here.
            if (colb.GetComponent<LabMutationColb>() != null)
                return;

            if (IsGeneEditLocked)
                return;

            colb.ForceClearOutline();
            RefreshAllPersistentGenePickers();
            CancelDeferredMonsterList();
            // The monster list is shown a frame later rather than right away.
            _deferredMonsterListRoutine = StartCoroutine(ShowMonsterListNextFrame(colb));
        }

        private IEnumerator ShowMonsterListNextFrame(ColbSelectable colb)
        {
            // Waits one frame, then checks again, since the lab may have started closing or become
            // locked meanwhile.
            yield return null;
            _deferredMonsterListRoutine = null;

            if (!IsLabUiActive || IsGeneEditLocked)
                yield break;

            _monsterList?.ShowFor(colb);
        }

        private void CancelDeferredMonsterList()
        {
            if (_deferredMonsterListRoutine == null)
                return;

            StopCoroutine(_deferredMonsterListRoutine);
            _deferredMonsterListRoutine = null;
        }

        public bool IsResultReady => _isPredictionValid && _predictedResultMonster != null;
        public bool IsPredictedResultAlreadyOpened => _isPredictedResultAlreadyOpened;
        /// <summary>
        /// For example, a valid prediction of an unlocked species with a free stockman still
        /// returns false, because the species is already opened.
        /// </summary>
        public bool CanStartSelection => IsResultReady && !_isPredictedResultAlreadyOpened && HasAvailableStockman();
        public MonsterData PredictedResultMonster => _predictedResultMonster;

        public ColbSelectable LeftColb => _leftColb;

        public ColbSelectable RightColb => _rightColb;

        /// <summary>
        /// Returns the raw, unnormalized genes of both flasks, and true only when both are
        /// non-blank.
        /// </summary>
        public bool TryGetSelectedGenePair(out string leftGene, out string rightGene)
        {
            RefreshSelectionColbs();
            leftGene = _leftColb != null ? _leftColb.SelectedGene : null;
            rightGene = _rightColb != null ? _rightColb.SelectedGene : null;
            return !string.IsNullOrWhiteSpace(leftGene) && !string.IsNullOrWhiteSpace(rightGene);
        }

        /// <summary>
        /// Rebuilds a saved production: assigns both monsters and genes (with index -1),
        /// recalculates, and accepts only when the prediction is the same MonsterData reference as
        /// expectedResult. On a mismatch the flasks keep the assignments and editing stays
        /// unlocked.
        /// </summary>
        public bool TryRestoreProductionSelection(MonsterData source, string sourceGene, MonsterData antipode, string antipodeGene, MonsterData expectedResult)
        {
            if (source == null || antipode == null || expectedResult == null ||
                string.IsNullOrWhiteSpace(sourceGene) || string.IsNullOrWhiteSpace(antipodeGene))
                return false;

            TryFindLeftRightColbs(false);
            if (_leftColb == null || _rightColb == null)
                return false;

            IsGeneEditLocked = false;
            _leftColb.AssignMonster(source);
            _leftColb.AssignGene(sourceGene, -1);
            _rightColb.AssignMonster(antipode);
            _rightColb.AssignGene(antipodeGene, -1);

            RecalculatePrediction();
            if (_predictedResultMonster != expectedResult)
                return false;

            LockGeneEditing();
            return true;
        }

        public bool HasAvailableStockman()
        {
            if (_productionController == null) _productionController = FindFirstObjectByType<LabProductionController>();
            return _productionController != null && _productionController.HasAvailableStockman();
        }

        /// <summary>
        /// Returns an empty string when either flask or the production controller cannot be found.
        /// </summary>
        public string GetDonorShortageMessage()
        {
            TryFindLeftRightColbs(false);
            if (_leftColb == null || _rightColb == null)
                return string.Empty;
            if (_productionController == null) _productionController = FindFirstObjectByType<LabProductionController>();
            if (_productionController == null)
                return string.Empty;
            return _productionController.GetDonorShortageMessage(_leftColb.AssignedMonster, _rightColb.AssignedMonster);
        }

        /// <summary>
        /// A gene is disabled when it matches the other flask's gene (trimmed, ordinal,
        /// case-sensitive) or when no recipe joins it with that gene. It is never disabled while
        /// the other flask has no gene, the table is empty or either flask is missing.
        /// </summary>
        public bool IsGeneDisabled(ColbSelectable colb, string gene)
        {
            if (colb == null || string.IsNullOrWhiteSpace(gene))
                return false;

            ColbSelectable other = GetOtherColb(colb);
            if (other == null || string.IsNullOrWhiteSpace(other.SelectedGene))
                return false;

            if (string.Equals(other.SelectedGene.Trim(), gene.Trim(), StringComparison.Ordinal))
                return true;

            EnsureRecipesLoaded();
            if (_recipes == null || _recipes.Count == 0)
                return false;

            if (_geneCatalog == null) _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            TryFindLeftRightColbs(false);
            if (_leftColb == null || _rightColb == null)
                return false;

            // The candidate gene goes on the side of the flask being edited. For example, editing
            // the right flask with candidate B while the left holds A checks HasRecipe(A, B).
            string leftGene = colb == _leftColb ? gene : other.SelectedGene;
            string rightGene = colb == _rightColb ? gene : other.SelectedGene;
            return !_recipes.HasRecipe(
                leftGene,
                rightGene,
                _leftColb.AssignedMonster,
                _rightColb.AssignedMonster,
                _geneCatalog);
        }

        /// <summary>
        /// The flask is registered before the prediction is recalculated, so the new gene is read
        /// from the right cached side.
        /// </summary>
        public void NotifyGeneChanged(ColbSelectable colb)
        {
            RegisterSelectionColb(colb);
            RecalculatePrediction();
            RefreshPredictionUi();
            RefreshAllPersistentGenePickers();
        }

        public void NotifyMonsterAssigned(ColbSelectable colb)
        {
            colb?.ForceClearOutline();
            _interaction?.ClearCurrentSelection();
            RegisterSelectionColb(colb);
            RecalculatePrediction();
            RefreshAllPersistentGenePickers();
            RefreshPredictionUi();
        }

        /// <summary>
        /// Ignored while editing is locked. Otherwise the prediction is updated, then the camera
        /// aligns to the lab before the gene pickers refresh again.
        /// </summary>
        public void OnMonsterPickedForColb(ColbSelectable colb, MonsterData monster)
        {
            if (colb == null || monster == null || IsGeneEditLocked)
                return;

            RegisterSelectionColb(colb);
            RecalculatePrediction();
            RefreshPredictionUi();
            RefreshAllPersistentGenePickers();
            AlignCameraThenShowGenes(colb);
        }

        public void RefreshPredictionUi()
        {
            _startButton?.RefreshVisibility();
        }

        private void AlignCameraThenShowGenes(ColbSelectable colb)
        {
            // The callback checks IsLabUiActive again, because closing may start while the camera
            // is still aligning.
            if (_cameraController != null && _lab != null)
                _cameraController.AlignToLabFront(_lab, _alignDuration, () =>
                {
                    if (IsLabUiActive)
                        RefreshAllPersistentGenePickers();
                });
            else
                RefreshAllPersistentGenePickers();
        }

        private void ClearPrediction()
        {
            _predictedResultMonster = null;
            _isPredictionValid = false;
            _isPredictedResultAlreadyOpened = false;
        }

        /// <summary>
        /// Uses the cached pair when both are set. Otherwise it falls back to the first active
        /// non-mutation flask that is not the given one, in unsorted scene order.
        /// </summary>
        private ColbSelectable GetOtherColb(ColbSelectable colb)
        {
            if (colb == null)
                return null;

            if (_leftColb != null && _rightColb != null)
            {
                if (colb == _leftColb)
                    return _rightColb;
                if (colb == _rightColb)
                    return _leftColb;
            }

            ColbSelectable[] all = FindObjectsByType<ColbSelectable>(FindObjectsSortMode.None);
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || !all[i].isActiveAndEnabled || all[i] == colb)
                    continue;
                if (all[i].GetComponent<LabMutationColb>() != null)
                    continue;
                return all[i];
            }
            return null;
        }

        private void RefreshSelectionColbs() => TryFindLeftRightColbs(false);

        /// <summary>
        /// Left is tested first, so a flask whose name contains both Left and Right is registered
        /// as left.
        /// </summary>
        private void RegisterSelectionColb(ColbSelectable colb)
        {
            if (colb == null || !colb.isActiveAndEnabled || colb.GetComponent<LabMutationColb>() != null)
                return;

            if (IsLeftSelectionColb(colb))
                _leftColb = colb;
            else if (IsRightSelectionColb(colb))
                _rightColb = colb;
        }

        private void TryFindLeftRightColbs(bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                _leftColb = null;
                _rightColb = null;
            }

            // Disabled cached flasks are dropped, and the search is skipped only when both sides
            // are still valid.
            if (_leftColb != null && !_leftColb.isActiveAndEnabled)
                _leftColb = null;
            if (_rightColb != null && !_rightColb.isActiveAndEnabled)
                _rightColb = null;

            if (_leftColb != null && _rightColb != null)
                return;

            ColbSelectable[] allColbs = FindObjectsByType<ColbSelectable>(FindObjectsSortMode.None);
            if (allColbs == null || allColbs.Length == 0)
                return;

            ColbSelectable bestLeft = _leftColb;
            ColbSelectable bestRight = _rightColb;
            // A cached flask is kept unless another one scores strictly higher, so ties never
            // replace it.
            int bestLeftScore = bestLeft != null ? ScoreSelectionColb(bestLeft) : -1;
            int bestRightScore = bestRight != null ? ScoreSelectionColb(bestRight) : -1;

            for (int i = 0; i < allColbs.Length; i++)
            {
                ColbSelectable colb = allColbs[i];
                int score = ScoreSelectionColb(colb);
                if (score < 0)
                    continue;
                // Both tests run for each flask, so one whose name holds both sides may win both
                // slots in this pass.
                if (IsLeftSelectionColb(colb) && score > bestLeftScore)
                {
                    bestLeft = colb;
                    bestLeftScore = score;
                }
                if (IsRightSelectionColb(colb) && score > bestRightScore)
                {
                    bestRight = colb;
                    bestRightScore = score;
                }
            }

            if (bestLeft != null)
                _leftColb = bestLeft;
            if (bestRight != null)
                _rightColb = bestRight;

            if (_leftColb != null && _rightColb != null)
                return;

            // Fallback pass that ignores side names. Neither side is set to the flask already bound
            // to the other, and the loop stops once both are filled.
            for (int i = 0; i < allColbs.Length; i++)
            {
                ColbSelectable colb = allColbs[i];
                if (colb == null || !colb.isActiveAndEnabled || colb.GetComponent<LabMutationColb>() != null)
                    continue;
                if (_leftColb == null && colb != _rightColb)
                    _leftColb = colb;
                else if (_rightColb == null && colb != _leftColb)
                {
                    _rightColb = colb;
                    break;
                }
            }
        }

        /// <summary>
        /// For example, a flask with a gene picker (100), ready for selection (10) and holding a
        /// monster (5) scores 115. A bare one scores 0, which still beats the -1 start value; -1
        /// excludes a flask.
        /// </summary>
        private static int ScoreSelectionColb(ColbSelectable colb)
        {
            if (colb == null || !colb.isActiveAndEnabled || colb.GetComponent<LabMutationColb>() != null)
                return -1;
            int score = 0;
            if (colb.GetComponent<ColbGenePicker>() != null)
                score += 100;
            if (colb.IsReadyForSelection)
                score += 10;
            if (colb.AssignedMonster != null)
                score += 5;
            return score;
        }

        private static bool IsLeftSelectionColb(ColbSelectable colb) =>
            ContainsSide(colb.gameObject.name, "Left") || ContainsSide(colb.DisplayName, "Left");

        private static bool IsRightSelectionColb(ColbSelectable colb) =>
            ContainsSide(colb.gameObject.name, "Right") || ContainsSide(colb.DisplayName, "Right");

        /// <summary>
        /// Plain case-insensitive substring test, so Leftover also counts as Left.
        /// </summary>
        private static bool ContainsSide(string value, string side) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(side, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A missing CSV yields an empty table, so later calls skip Resources.Load, and predictions
        /// stop early on Count 0.
        /// </summary>
        private void EnsureRecipesLoaded()
        {
            if (_recipes != null)
                return;

            if (_recipesCsv == null)
                _recipesCsv = Resources.Load<TextAsset>("selection_recipes_config");

            if (_recipesCsv == null)
            {
                Debug.LogWarning("[Lab] CSV рецептов не найден (TextAsset / Resources/selection_recipes_config).", this);
                _recipes = new LabSelectionRecipes();
                return;
            }

            _recipes = LabSelectionRecipes.Parse(_recipesCsv.text);
            if (_recipes.Count == 0)
                Debug.LogWarning("[Lab] CSV рецептов прочитан, но таблица пуста.", this);
        }

        private void RecalculatePrediction()
        {
            // Clearing first means every early return below leaves no prediction.
            ClearPrediction();
            RefreshSelectionColbs();

            if (_geneCatalog == null)
                _geneCatalog = FindFirstObjectByType<LabMonsterGeneCatalog>();
            if (_geneCatalog == null)
                return;

            EnsureRecipesLoaded();
            if (_recipes == null || _recipes.Count == 0)
                return;

            if (_leftColb == null || _rightColb == null)
                return;

            if (!_leftColb.IsReadyForSelection || !_rightColb.IsReadyForSelection)
                return;

            // Genes are normalized before lookup. Two genes with the same key, such as A and a,
            // produce no prediction.
            string leftGene = LabSelectionCsv.Normalize(_leftColb.SelectedGene);
            string rightGene = LabSelectionCsv.Normalize(_rightColb.SelectedGene);
            if (string.IsNullOrWhiteSpace(leftGene) || string.IsNullOrWhiteSpace(rightGene))
                return;

            if (string.Equals(
                    LabSelectionCsv.NormalizeKey(leftGene),
                    LabSelectionCsv.NormalizeKey(rightGene),
                    StringComparison.Ordinal))
                return;

            if (!_recipes.TryGetResult(
                    leftGene,
                    rightGene,
                    _leftColb.AssignedMonster,
                    _rightColb.AssignedMonster,
                    _geneCatalog,
                    out MonsterData result) || result == null)
                return;

            _predictedResultMonster = result;
            _isPredictionValid = true;
            // A valid prediction of an already unlocked species still fails CanStartSelection
            // through this flag.
            _isPredictedResultAlreadyOpened = IsMonsterAlreadyOpened(result);
        }

        private bool IsMonsterAlreadyOpened(MonsterData monster)
        {
            if (monster == null)
                return false;
            if (_unlockRegistry == null)
                _unlockRegistry = FindFirstObjectByType<LabMonsterUnlockRegistry>();
            return _unlockRegistry != null && _unlockRegistry.IsUnlocked(monster);
        }

        /// <summary>
        /// Static, and refreshes every gene picker in the loaded scenes, not only this lab's
        /// flasks.
        /// </summary>
        public static void RefreshAllPersistentGenePickers()
        {
            ColbGenePicker[] pickers = FindObjectsByType<ColbGenePicker>(FindObjectsSortMode.None);
            for (int i = 0; i < pickers.Length; i++)
            {
                if (pickers[i] != null)
                    pickers[i].RefreshPersistent();
            }
        }

        private static void HideAllGenePickers()
        {
            ColbGenePicker[] pickers = FindObjectsByType<ColbGenePicker>(FindObjectsSortMode.None);
            for (int i = 0; i < pickers.Length; i++)
            {
                if (pickers[i] != null)
                    pickers[i].Hide();
            }
        }
    }

    /// <summary>
    /// String helpers for gene keys and for reading the recipe CSV.
    /// </summary>
    internal static class LabSelectionCsv
    {
        /// <summary>
        /// Trims the value, strips one pair of enclosing quotes and trims again, then replaces ё
        /// with е. For example, a value of spaces, "Gene" and spaces becomes Gene; whitespace-only
        /// input becomes empty.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            value = value.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2).Trim();
            return value.Replace('ё', 'е').Replace('Ё', 'Е');
        }

        /// <summary>Case-insensitive ключ для словаря рецептов (Гидроген и гидроген — один рецепт).</summary>
        public static string NormalizeKey(string value)
        {
            string normalized = Normalize(value);
            return string.IsNullOrEmpty(normalized) ? string.Empty : normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Strips a leading byte order mark and splits on CRLF, LF or CR. CRLF is listed first so
        /// it is not split twice, and empty lines are kept.
        /// </summary>
        public static string[] SplitLines(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return Array.Empty<string>();
            if (raw.Length > 0 && raw[0] == '\uFEFF')
                raw = raw.Substring(1);
            return raw.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Each quote flips quoted mode and is dropped, so commas inside quotes stay in the field;
        /// a,"b,c",d gives a, b,c and d. Fields are not trimmed, and an empty line yields one empty
        /// column.
        /// </summary>
        public static string[] ParseColumns(string line)
        {
            List<string> cols = new List<string>(4);
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (ch == ',' && !inQuotes)
                {
                    cols.Add(current.ToString());
                    current.Length = 0;
                    continue;
                }
                current.Append(ch);
            }
            cols.Add(current.ToString());
            return cols.ToArray();
        }

        /// <summary>
        /// Case-insensitive substring test, used to recognize column names in a header row.
        /// </summary>
        public static bool HeaderContains(string header, string token) =>
            !string.IsNullOrEmpty(header) && header.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
