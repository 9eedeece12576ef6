/*
 * Drives the mutation lab screen. Open locks camera input, shows the canvas and enters colb
 * selection mode; Close hides everything, pulls the camera back and finalizes once the pull-back
 * ends. Clicking the monster or victim colb opens the matching picker list, but only after the
 * mouse button is released. Once the monster colb holds a monster and a victim is assigned,
 * CanPullLever can become true, and BeginSpinAfterVictimConsumed locks editing and starts the
 * slots. The resolved mutagen goes to the production controller, and ResetAfterCycle unlocks
 * editing and clears the assignments. Empty scene references are looked up at Awake.
 */
using System.Collections;
using Landenia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class LabMutationController : MonoBehaviour
    {
        [SerializeField] private LabInteractionController _interaction;
        [SerializeField] private StrategyCameraController _cameraController;
        [SerializeField] private LabMutationMonsterListController _monsterList;
        [SerializeField] private LabMutationEmployeeListController _employeeList;
        [SerializeField] private LabMutationLeverButton _leverButton;
        [SerializeField] private LabMutationSlotsMachine _slots;
        [SerializeField] private LabMutationGenesPanel _genesPanel;
        [SerializeField] private LabMutationProductionController _production;
        [SerializeField] private LabInteractable _lab;
        [SerializeField] private GameObject _canvasMutation;
        [SerializeField] private Button _exitButton;
        [SerializeField] private float _exitPullDuration = 0.7f;

        [Header("Colbs")]
        [SerializeField] private ColbSelectable _monsterColb;
        [SerializeField] private ColbSelectable _victimColb;

        [Header("Data")]
        [SerializeField] private LabMutationCatalog _catalog;
        [SerializeField] private LabMutationResearchRegistry _research;
        [SerializeField] private LabMutagenUnlockRegistry _mutagenUnlock;

        /// <summary>
        /// Stays true from Open until FinalizeCloseAfterPullBack, so it is still true during the
        /// closing camera pull-back. Use IsLabUiActive to know whether the UI is interactive.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Set by LockEditing when a spin starts. While it is true, colb selection, victim
        /// assignment and monster picks are ignored.
        /// </summary>
        public bool IsEditLocked { get; private set; }
        public bool IsLabUiActive => IsOpen && !_isClosing;
        public bool IsSlotSpinBusy => _slots != null && _slots.IsBusy;
        /// <summary>
        /// Busy while the reels spin or production reports work in progress. Open uses the same two
        /// checks to clear a stale edit lock.
        /// </summary>
        public bool IsBusySpinOrResearch => IsSlotSpinBusy || (_production != null && _production.IsBusy);

        public ColbSelectable MonsterColb => _monsterColb;
        public ColbSelectable VictimColb => _victimColb;
        /// <summary>
        /// The monster is read from the monster colb itself, whereas the victim is held in a field
        /// here.
        /// </summary>
        public MonsterData AssignedMonster => _monsterColb != null ? _monsterColb.AssignedMonster : null;
        public Employee AssignedVictim => _assignedVictim;

        public bool HasMonsterAndVictim => AssignedMonster != null && _assignedVictim != null;

        /// <summary>
        /// All four conditions must hold. An open lab with both slots filled still refuses while
        /// production is busy.
        /// </summary>
        public bool CanPullLever =>
            IsLabUiActive
            && !IsEditLocked
            && HasMonsterAndVictim
            && !IsBusySpinOrResearch;

        private Employee _assignedVictim;
        /// <summary>
        /// Monster captured when the spin starts, so the result applies to it even if the colb's
        /// assignment changes before the reels resolve.
        /// </summary>
        private MonsterData _spinSubject;
        private bool _isClosing;
        /// <summary>
        /// Pending picker-list coroutine. At most one runs, because each new request cancels the
        /// previous one.
        /// </summary>
        private Coroutine _deferredListRoutine;

        /// <summary>
        /// Fills every unassigned reference by scene search. Awake calls this too, so these lookups
        /// also run outside the editor.
        /// </summary>
        private void OnValidate()
        {
            if (_interaction == null)
            {
                _interaction = FindFirstObjectByType<LabInteractionController>();
            }

            if (_cameraController == null)
            {
                _cameraController = FindFirstObjectByType<StrategyCameraController>();
            }

            if (_monsterList == null)
            {
                _monsterList = FindFirstObjectByType<LabMutationMonsterListController>();
            }

            if (_employeeList == null)
            {
                _employeeList = FindFirstObjectByType<LabMutationEmployeeListController>();
            }

            if (_leverButton == null)
            {
                _leverButton = FindFirstObjectByType<LabMutationLeverButton>();
            }

            if (_slots == null)
            {
                _slots = FindFirstObjectByType<LabMutationSlotsMachine>();
            }

            if (_genesPanel == null)
            {
                _genesPanel = FindFirstObjectByType<LabMutationGenesPanel>();
            }

            if (_production == null)
            {
                _production = FindFirstObjectByType<LabMutationProductionController>();
            }

            if (_catalog == null)
            {
                _catalog = FindFirstObjectByType<LabMutationCatalog>();
            }

            if (_research == null)
            {
                _research = FindFirstObjectByType<LabMutationResearchRegistry>();
            }

            if (_mutagenUnlock == null)
            {
                _mutagenUnlock = FindFirstObjectByType<LabMutagenUnlockRegistry>();
            }

            // A lab of another kind is replaced, not only a missing one.
            if (_lab == null || _lab.LabKind != LabKind.Mutation)
            {
                _lab = FindMutationLab();
            }

            TryFindCanvasAndExit();
            TryFindColbs();
            // Keeps the closing pull-back at 0.05 seconds or longer.
            _exitPullDuration = Mathf.Max(0.05f, _exitPullDuration);
        }

        private static LabInteractable FindMutationLab()
        {
            LabInteractable[] labs = FindObjectsByType<LabInteractable>(FindObjectsSortMode.None);
            for (int i = 0; i < labs.Length; i++)
            {
                if (labs[i] != null && labs[i].LabKind == LabKind.Mutation)
                {
                    return labs[i];
                }
            }

            return null;
        }

        private void Awake()
        {
            OnValidate();
            if (_exitButton != null)
            {
                // Clears all listeners before adding Close, so Close ends up as the button's only
                // runtime listener.
                _exitButton.onClick.RemoveAllListeners();
                _exitButton.onClick.AddListener(Close);
            }

            // Starts hidden; only Open shows the lab.
            SetCanvasVisible(false);
            HideAllUi();
        }

        private void OnDestroy()
        {
            if (_exitButton != null)
            {
                _exitButton.onClick.RemoveListener(Close);
            }
        }

        private void Update()
        {
            // While closing, finalizes as soon as the camera no longer locks input, in addition to
            // the pull-back callback passed in Close. Calling finalize a second time only repeats
            // the hiding.
            if (_isClosing)
            {
                if (_cameraController == null || !_cameraController.IsInputLocked)
                {
                    FinalizeCloseAfterPullBack();
                }

                return;
            }

            if (!IsOpen || Keyboard.current == null)
            {
                return;
            }

            if (!Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                return;
            }

            // Escape closes the innermost layer first: an open monster list, then an open employee
            // list, and only then the lab.
            if (_monsterList != null && _monsterList.IsVisible)
            {
                _monsterList.TryHandleBack();
                return;
            }

            if (_employeeList != null && _employeeList.IsVisible)
            {
                _employeeList.TryHandleBack();
                return;
            }

            Close();
        }

        public void Open()
        {
            UiExclusiveHub.NotifyOpeningStatic(UiExclusiveKind.MutationLab);

            IsOpen = true;
            _isClosing = false;
            // A lock left from an earlier cycle is dropped on reopen only when neither production
            // nor the slots are busy, so an ongoing spin or production keeps editing locked.
            if (IsEditLocked
                && (_production == null || !_production.IsBusy)
                && (_slots == null || !_slots.IsBusy))
            {
                IsEditLocked = false;
            }

            _cameraController?.SetInputLocked(true);
            SetCanvasVisible(true);
            // While in selection mode, colb clicks are routed to OnColbSelected.
            _interaction?.EnterLabSelectionMode(OnColbSelected);
            CancelDeferredList();
            _monsterList?.ForceHide();
            _employeeList?.ForceHide();
            _genesPanel?.Refresh(AssignedMonster);
            _leverButton?.RefreshVisibility();
            _slots?.SetUiClickThrough(true);
            _slots?.RefreshMutagenStrip(true);
            _slots?.PlayOpenAnimation();
        }

        public void Close()
        {
            // Ignored when the lab is not open or is already closing, so repeated Escape presses
            // or exit clicks start only one pull-back.
            if (!IsOpen || _isClosing)
            {
                return;
            }

            _isClosing = true;
            CancelDeferredList();
            HideAllUi();
            SetCanvasVisible(false);
            _interaction?.ExitLabSelectionMode();
            LabInteractionController.ForceClearAllColbOutlines();
            if (_cameraController != null)
            {
                // Finalization waits for the pull-back to finish. Without a camera controller it
                // happens immediately.
                _cameraController.ExitFocusPullBack(_exitPullDuration, FinalizeCloseAfterPullBack);
            }
            else
            {
                FinalizeCloseAfterPullBack();
            }
        }

        private void FinalizeCloseAfterPullBack()
        {
            IsOpen = false;
            _isClosing = false;
            HideAllUi();
            SetCanvasVisible(false);
            LabInteractionController.ForceClearAllColbOutlines();
        }

        /// <summary>
        /// Hides the pickers and clears the selection and outlines so nothing can change the
        /// assignments during a spin. CanPullLever is now false, and the lever button re-evaluates.
        /// </summary>
        public void LockEditing()
        {
            IsEditLocked = true;
            _monsterList?.ForceHide();
            _employeeList?.ForceHide();
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            _leverButton?.RefreshVisibility();
        }

        /// <summary>
        /// Ends a mutation cycle: unlocks editing, empties both colbs and the victim, resets the
        /// reels and blanks the genes panel. If the lab is no longer active, the UI is hidden
        /// instead of refreshing the lever.
        /// </summary>
        public void ResetAfterCycle()
        {
            IsEditLocked = false;
            ClearAssignments();
            _monsterList?.ForceHide();
            _employeeList?.ForceHide();
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            _slots?.ResetVisual();
            _genesPanel?.Refresh(null);
            if (IsLabUiActive)
            {
                _leverButton?.RefreshVisibility();
            }
            else
            {
                HideAllUi();
            }
        }

        /// <summary>
        /// Ignored while editing is locked. A null employee clears the victim, as ClearVictim does,
        /// but also refreshes the genes panel.
        /// </summary>
        public void AssignVictim(Employee employee)
        {
            if (IsEditLocked)
            {
                return;
            }

            _assignedVictim = employee;
            _genesPanel?.Refresh(AssignedMonster);
            _leverButton?.RefreshVisibility();
        }

        /// <summary>
        /// Unlike AssignVictim, this works even while editing is locked.
        /// </summary>
        public void ClearVictim()
        {
            _assignedVictim = null;
            _leverButton?.RefreshVisibility();
        }

        /// <summary>
        /// Only previews the picked monster in the genes panel. AssignedMonster is read from the
        /// monster colb and is not changed here.
        /// </summary>
        public void OnMonsterPicked(MonsterData monster)
        {
            if (IsEditLocked)
            {
                return;
            }

            if (monster == null)
            {
                return;
            }

            _genesPanel?.Refresh(monster);
            _leverButton?.RefreshVisibility();
        }

        public void NotifyAssignmentsChanged()
        {
            _genesPanel?.Refresh(AssignedMonster);
            _leverButton?.RefreshVisibility();
        }

        /// <summary>
        /// Returns false without locking when the monster colb is empty or there is no slots
        /// machine.
        /// </summary>
        public bool BeginSpinAfterVictimConsumed()
        {
            if (AssignedMonster == null || _slots == null)
            {
                return false;
            }

            _spinSubject = AssignedMonster;
            LockEditing();
            _slots.BeginSpin(_spinSubject, OnSlotsResolved);
            return true;
        }

        /// <summary>
        /// jackpotChosen is not read here. Production is searched for again if it is still
        /// unassigned; without it, the cycle is reset straight away so editing does not stay
        /// locked.
        /// </summary>
        private void OnSlotsResolved(MutagenId mutagen, bool jackpotChosen)
        {
            if (_production == null)
            {
                _production = FindFirstObjectByType<LabMutationProductionController>();
            }

            // Falls back to the current colb monster if no subject was captured.
            MonsterData subject = _spinSubject != null ? _spinSubject : AssignedMonster;
            _spinSubject = null;
            if (_production == null)
            {
                ResetAfterCycle();
                return;
            }

            _production.HandleSpinResult(subject, mutagen);
        }

        private void OnColbSelected(ColbSelectable colb)
        {
            // A null colb means the selection was cleared, so pending and visible lists are
            // dropped.
            if (colb == null)
            {
                CancelDeferredList();
                _monsterList?.ForceHide();
                _employeeList?.ForceHide();
                return;
            }

            if (IsEditLocked)
            {
                return;
            }

            LabMutationColb marker = colb.GetComponent<LabMutationColb>();
            if (marker == null)
            {
                return;
            }

            colb.ForceClearOutline();
            // The monster role opens the monster list. Any other role opens the employee list.
            if (marker.Role == LabMutationColbRole.Monster)
            {
                _employeeList?.ForceHide();
                DeferredShowList(() => _monsterList?.ShowFor(colb));
            }
            else
            {
                _monsterList?.ForceHide();
                DeferredShowList(() => _employeeList?.ShowFor(colb));
            }
        }

        private void DeferredShowList(System.Action show)
        {
            CancelDeferredList();
            _deferredListRoutine = StartCoroutine(ShowListAfterPointerReleased(show));
        }

        /// <summary>
        /// Waits while the left mouse button is held, then one more frame, before showing the list.
        /// The lab may have closed or been locked during the wait, so that is checked again first.
        /// </summary>
        private IEnumerator ShowListAfterPointerReleased(System.Action show)
        {
            while (Mouse.current != null && Mouse.current.leftButton.isPressed)
            {
                yield return null;
            }

            yield return null;
            // Cleared here because the routine is ending on every path below.
            _deferredListRoutine = null;
            if (!IsLabUiActive || IsEditLocked)
            {
                yield break;
            }

            show?.Invoke();
        }

        private void CancelDeferredList()
        {
            if (_deferredListRoutine == null)
            {
                return;
            }

            StopCoroutine(_deferredListRoutine);
            _deferredListRoutine = null;
        }

        private void ClearAssignments()
        {
            // The victim colb is emptied through ClearMonster as well.
            _monsterColb?.ClearMonster();
            _victimColb?.ClearMonster();
            _assignedVictim = null;
        }

        private void HideAllUi()
        {
            CancelDeferredList();
            _monsterList?.ForceHide();
            _employeeList?.ForceHide();
            _leverButton?.ForceHide();
        }

        private void SetCanvasVisible(bool visible)
        {
            if (_canvasMutation != null)
            {
                _canvasMutation.SetActive(visible);
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive canvases, such as a hidden lab
        /// canvas, and assets outside any scene, which the scene validity check drops. The first
        /// canvas with either expected name is taken.
        /// </summary>
        private void TryFindCanvasAndExit()
        {
            if (_canvasMutation == null)
            {
                Canvas[] all = Resources.FindObjectsOfTypeAll<Canvas>();
                for (int i = 0; i < all.Length; i++)
                {
                    Canvas c = all[i];
                    if (c == null || !c.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    if (c.name != "-----[Canvas-Mutation]" && c.name != "Canvas-Mutation")
                    {
                        continue;
                    }

                    _canvasMutation = c.gameObject;
                    break;
                }
            }

            // The exit button is looked up only under the found canvas, by the first name and then
            // the second.
            if (_exitButton != null || _canvasMutation == null)
            {
                return;
            }

            Transform exit = _canvasMutation.transform.Find("ExitButtonMutation");
            if (exit == null)
            {
                exit = _canvasMutation.transform.Find("ExitButton");
            }

            if (exit != null)
            {
                _exitButton = exit.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Fills only the missing role references, taking the first colb found for each role. The
        /// search order is unspecified.
        /// </summary>
        private void TryFindColbs()
        {
            if (_monsterColb != null && _victimColb != null)
            {
                return;
            }

            LabMutationColb[] colbs = FindObjectsByType<LabMutationColb>(FindObjectsSortMode.None);
            for (int i = 0; i < colbs.Length; i++)
            {
                LabMutationColb c = colbs[i];
                if (c == null || c.Colb == null)
                {
                    continue;
                }

                if (_monsterColb == null && c.Role == LabMutationColbRole.Monster)
                {
                    _monsterColb = c.Colb;
                }

                if (_victimColb == null && c.Role == LabMutationColbRole.Victim)
                {
                    _victimColb = c.Colb;
                }
            }
        }
    }
}
