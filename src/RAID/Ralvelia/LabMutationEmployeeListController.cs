using System.Collections.Generic;
using Landenia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = RAID.Ralvelia.Tweening.Ease;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Список сотрудников для колбы жертвы. Генетики в жертвы не годятся, и без работающего
    /// генетика жертву выбрать нельзя.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationEmployeeListController : MonoBehaviour
    {
        private const int OverlaySortingOrder = 120;

        [SerializeField] private LabMutationController _mutation;
        [SerializeField] private LabInteractionController _interaction;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private EmployeeRegistry _registry;
        [Tooltip("Роль генетика: нужен хотя бы один работающий, сам в жертвы не предлагается.")]
        [SerializeField] private EmployeeRoleData _geneticistRole;

        [Header("Layout")]
        [SerializeField] private float _panelWidth = 380f;
        [SerializeField] private float _rowHeight = 48f;
        [SerializeField] private float _maxListHeight = 460f;
        [SerializeField] private float _fadeDuration = 0.18f;

        private RectTransform _panel;
        private RectTransform _content;
        private CanvasGroup _group;
        private Text _title;
        private ColbSelectable _target;
        private EmployeeRegistry _subscribedRegistry;
        private readonly List<Employee> _candidates = new List<Employee>();
        private readonly Dictionary<EmployeeRoleData, int> _roleNumbers = new Dictionary<EmployeeRoleData, int>();

        public bool IsVisible => _panel != null && _panel.gameObject.activeSelf;

        private void Awake()
        {
            if (_mutation is null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            if (_interaction is null)
                _interaction = FindFirstObjectByType<LabInteractionController>();
            ResolveData();
        }

        private void OnEnable()
        {
            ResolveData();
            SubscribeRegistry();
        }

        private void OnDisable()
        {
            UnsubscribeRegistry();
            ForceHide();
        }

        private void OnDestroy()
        {
            if (_group != null)
                DOTween.Kill(_group);
        }

        private void LateUpdate()
        {
            if (IsVisible && (_mutation == null || !_mutation.IsLabUiActive || _mutation.IsEditLocked))
                ForceHide();
        }

        public void ShowFor(ColbSelectable colb)
        {
            if (colb == null)
                return;
            ResolveData();
            if (_mutation != null && (!_mutation.IsLabUiActive || _mutation.IsEditLocked))
                return;

            SubscribeRegistry();
            EnsureBuilt();
            _target = colb;
            _title.text = "ВЫБЕРИ ЖЕРТВУ";
            Rebuild();

            DOTween.Kill(_group);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            _group.interactable = true;
            _group.blocksRaycasts = true;
            _group.alpha = 0f;
            DOTween.To(t => _group.alpha = t, Mathf.Max(0.01f, _fadeDuration), Ease.OutCubic, _group);
        }

        /// <summary>Мгновенно, без анимации.</summary>
        public void ForceHide()
        {
            _target = null;
            if (_panel == null || !_panel.gameObject.activeSelf)
                return;

            DOTween.Kill(_group);
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _panel.gameObject.SetActive(false);
        }

        public bool TryHandleBack()
        {
            if (!IsVisible)
                return false;

            ForceHide();
            _interaction?.ClearCurrentSelection();
            LabInteractionController.ForceClearAllColbOutlines();
            return true;
        }

        private void OnEmployeeClicked(Employee employee)
        {
            if (_target == null || employee == null || _mutation == null || _mutation.IsEditLocked)
                return;
            // The roster may have changed since the list was built.
            if (!IsEligibleVictim(employee))
            {
                Rebuild();
                return;
            }

            ForceHide();
            _interaction?.ClearCurrentSelection();
            _mutation.AssignVictim(employee);
            _mutation.NotifyAssignmentsChanged();
        }

        private void OnClearClicked()
        {
            if (_target == null || _mutation == null || _mutation.IsEditLocked)
                return;

            ForceHide();
            _interaction?.ClearCurrentSelection();
            _mutation.ClearVictim();
            _mutation.NotifyAssignmentsChanged();
        }

        private void OnEmployeeDismissed(Employee employee)
        {
            // A victim that left the roster some other way (fired, or consumed by the lever) no
            // longer fills the flask.
            if (_mutation != null && employee != null && _mutation.AssignedVictim == employee)
            {
                _mutation.ClearVictim();
                _mutation.NotifyAssignmentsChanged();
            }

            if (IsVisible)
                Rebuild();
        }

        private void OnEmployeeAdded(Employee employee)
        {
            if (IsVisible)
                Rebuild();
        }

        private void Rebuild()
        {
            // Destroy is deferred to the end of the frame, so rows are placed by their own index
            // rather than by the child count.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);

            int rows = 0;
            Employee assigned = _mutation != null ? _mutation.AssignedVictim : null;
            if (assigned != null)
                CreateRow("Clear", "Убрать жертву", string.Empty, UiChrome.InkMuted, rows++, OnClearClicked);

            if (!HasOperationalGeneticist())
            {
                CreateEmptyHint("Нужен работающий генетик", rows++);
            }
            else
            {
                CollectCandidates();
                if (_candidates.Count == 0)
                    CreateEmptyHint("Нет сотрудников для жертвы", rows++);

                _roleNumbers.Clear();
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Employee employee = _candidates[i];
                    string label = DescribeEmployee(employee);
                    if (employee == assigned)
                        label = "✓ " + label;
                    bool free = _registry != null && _registry.CanRemove(employee);
                    Button button = CreateRow("Employee_" + i, label, free ? DescribeRoom(employee) : "занят",
                        free ? UiChrome.InkMuted : UiChrome.Danger, rows++, () => OnEmployeeClicked(employee),
                        employee.RoleData != null ? employee.RoleData.Portrait : null);
                    button.interactable = free;
                }
            }

            float contentHeight = rows * (_rowHeight + 4f) + 4f;
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            _panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(_maxListHeight, contentHeight) + 104f);
        }

        private void CollectCandidates()
        {
            _candidates.Clear();
            if (_registry == null)
                return;

            IReadOnlyList<Employee> employees = _registry.Employees;
            for (int i = 0; i < employees.Count; i++)
            {
                Employee employee = employees[i];
                if (employee != null && !IsGeneticist(employee))
                    _candidates.Add(employee);
            }
        }

        private bool IsEligibleVictim(Employee employee)
        {
            return employee != null
                && !IsGeneticist(employee)
                && HasOperationalGeneticist()
                && _registry != null
                && _registry.CanRemove(employee);
        }

        private bool IsGeneticist(Employee employee)
        {
            return _geneticistRole != null && employee.RoleData == _geneticistRole;
        }

        /// <summary>
        /// Without a configured role there is nothing to require, so the check passes.
        /// </summary>
        private bool HasOperationalGeneticist()
        {
            if (_geneticistRole == null)
                return true;

            ResolveData();
            OperationalWorkforceService workforce = _gameManager != null ? _gameManager.OperationalWorkforceService : null;
            return workforce != null && workforce.GetOperationalEmployeeCount(_geneticistRole) > 0;
        }

        /// <summary>"Кладовщик №2": roles are numbered in roster order.</summary>
        private string DescribeEmployee(Employee employee)
        {
            EmployeeRoleData role = employee.RoleData;
            string roleName = role != null && !string.IsNullOrWhiteSpace(role.DisplayName) ? role.DisplayName : "Сотрудник";
            int number = 1;
            if (role != null)
            {
                _roleNumbers.TryGetValue(role, out number);
                number++;
                _roleNumbers[role] = number;
            }

            return roleName + " №" + number;
        }

        private static string DescribeRoom(Employee employee)
        {
            Room room = employee.AssignedRoom;
            RoomTypeData type = room != null && room.RoomData != null ? room.RoomData.RoomType : null;
            if (room == null)
                return "без комнаты";
            return type != null && !string.IsNullOrWhiteSpace(type.DisplayName) ? type.DisplayName : "в комнате";
        }

        private void SubscribeRegistry()
        {
            if (_registry == null || _subscribedRegistry == _registry)
                return;

            UnsubscribeRegistry();
            _registry.EmployeeDismissed += OnEmployeeDismissed;
            _registry.EmployeeAdded += OnEmployeeAdded;
            _subscribedRegistry = _registry;
        }

        private void UnsubscribeRegistry()
        {
            if (_subscribedRegistry != null)
            {
                _subscribedRegistry.EmployeeDismissed -= OnEmployeeDismissed;
                _subscribedRegistry.EmployeeAdded -= OnEmployeeAdded;
            }

            _subscribedRegistry = null;
        }

        private Button CreateRow(string name, string label, string note, Color noteColor, int index,
            UnityEngine.Events.UnityAction onClick, Sprite iconSprite = null)
        {
            RectTransform row = CreateRowRect(name, index);
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = UiChrome.CardBg;
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.onClick.AddListener(onClick);

            float textLeft = 10f;
            if (iconSprite != null)
            {
                RectTransform iconRt = LabPanelUi.CreateChild("Icon", row);
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.sizeDelta = new Vector2(_rowHeight - 8f, _rowHeight - 8f);
                iconRt.anchoredPosition = new Vector2(6f, 0f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.sprite = iconSprite;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                textLeft = _rowHeight + 4f;
            }

            Text nameText = LabPanelUi.CreateText(row, "Name", label, 17, FontStyle.Bold,
                TextAnchor.MiddleLeft, UiChrome.Ink);
            nameText.rectTransform.offsetMin = new Vector2(textLeft, 2f);
            nameText.rectTransform.offsetMax = new Vector2(-120f, -2f);

            if (string.IsNullOrEmpty(note))
                return button;

            Text noteText = LabPanelUi.CreateText(row, "Note", note, 14, FontStyle.Normal,
                TextAnchor.MiddleRight, noteColor);
            noteText.rectTransform.anchorMin = new Vector2(1f, 0f);
            noteText.rectTransform.offsetMin = new Vector2(-120f, 2f);
            noteText.rectTransform.offsetMax = new Vector2(-10f, -2f);
            return button;
        }

        private void CreateEmptyHint(string message, int index)
        {
            RectTransform row = CreateRowRect("EmptyHint", index);
            LabPanelUi.CreateText(row, "Label", message, 15, FontStyle.Italic, TextAnchor.MiddleCenter, UiChrome.OnAccent);
        }

        private RectTransform CreateRowRect(string name, int index)
        {
            RectTransform row = LabPanelUi.CreateChild(name, _content);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.offsetMin = new Vector2(4f, 0f);
            row.offsetMax = new Vector2(-4f, 0f);
            row.anchoredPosition = new Vector2(0f, -4f - index * (_rowHeight + 4f));
            row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _rowHeight);
            return row;
        }

        private void ResolveData()
        {
            // The lab controller may have been inactive when Awake searched for it.
            if (_mutation == null)
                _mutation = FindFirstObjectByType<LabMutationController>();
            if (_gameManager == null)
                _gameManager = FindFirstObjectByType<GameManager>();
            if (_registry == null)
                _registry = _gameManager != null && _gameManager.EmployeeRegistry != null
                    ? _gameManager.EmployeeRegistry
                    : FindFirstObjectByType<EmployeeRegistry>();
        }

        // --- UI ---

        private void EnsureBuilt()
        {
            if (_panel != null)
                return;

            LabPanelUi.ListPanel parts = LabPanelUi.BuildListPanel(
                LabPanelUi.ResolveHost(this, "MutationEmployeeListCanvas", OverlaySortingOrder), "MutationEmployeeListPanel",
                new Vector2(_panelWidth, _maxListHeight + 104f), () => TryHandleBack());
            _panel = parts.Panel;
            _group = parts.Group;
            _title = parts.Title;
            _content = parts.Content;
            // Right of the screen; the monster list opens on the left.
            _panel.anchorMin = new Vector2(1f, 0.5f);
            _panel.anchorMax = new Vector2(1f, 0.5f);
            _panel.pivot = new Vector2(1f, 0.5f);
            _panel.anchoredPosition = new Vector2(-32f, 0f);
        }
    }
}
