/*
 * Renders one warehouse process as a queue row. Bind takes the kind, progress counts, title and
 * assignment status from the process and writes them into whichever legacy Text, TMP text, fill,
 * slider, marker, icon and button fields are assigned, skipping unassigned ones. The labels and
 * colors come from type switches over four process classes, with a generic fallback for others and
 * for null. Bind also stores the process, the callback and the stockman flag that the click
 * handler reads later, so a click always acts on the most recent Bind.
 */
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.UI;

namespace Landenia
{
    public class WarehouseQueueRowView : MonoBehaviour
    {
        /// <summary>
        /// Default kind colors. The basic color is also used for null and unrecognized processes.
        /// </summary>
        [SerializeField] private Color _basicColor = new Color(0.55f, 0.45f, 0.40f);
        [SerializeField] private Color _specialColor = new Color(0.74f, 0.42f, 0.38f);
        [SerializeField] private Color _selectionColor = new Color(0.47f, 0.58f, 0.64f);
        [SerializeField] private Color _mutationColor = new Color(0.47f, 0.58f, 0.42f);

        [SerializeField] private Text _titleText;
        [SerializeField] private Text _statusText;
        [SerializeField] private GameObject _busyIcon;
        [SerializeField] private GameObject _focusMark;
        [SerializeField] private Button _selectButton;

        [Header("Расширенная карточка")]
        [SerializeField] private TMPro.TMP_Text _titleTmpText;
        [SerializeField] private TMPro.TMP_Text _statusTmpText;
        [SerializeField] private TMPro.TMP_Text _kindTmpText;
        [SerializeField] private TMPro.TMP_Text _progressTmpText;
        [SerializeField] private TMPro.TMP_Text _stockTmpText;
        [SerializeField] private TMPro.TMP_Text _workerTmpText;
        [SerializeField] private Image _progressFill;
        [SerializeField] private Slider _progressSlider;
        [SerializeField] private Image _kindMarker;

        [Header("Кнопка кладовщика")]
        [SerializeField] private Image _assignmentButtonImage;
        [SerializeField] private TMPro.TMP_Text _assignmentButtonTmpText;
        [SerializeField] private Sprite _assignButtonSprite;
        [SerializeField] private Sprite _removeButtonSprite;

        /// <summary>
        /// Null until the first Bind, so clicks before then do nothing.
        /// </summary>
        private IWarehouseProcess _process;
        private System.Action<IWarehouseProcess> _onSelected;
        /// <summary>
        /// Cached from the last Bind, so the click check agrees with what the row shows.
        /// </summary>
        private bool _hasStockman;

        private void Awake()
        {
            if (_selectButton != null)
                _selectButton.onClick.AddListener(OnSelectClicked);
        }

        private void OnDestroy()
        {
            if (_selectButton != null)
                _selectButton.onClick.RemoveListener(OnSelectClicked);
        }

        public void Bind(
            IWarehouseProcess process,
            int assignedStockmanCount,
            bool assignmentSuppressed,
            System.Action<IWarehouseProcess> onSelected)
        {
            _process = process;
            _onSelected = onSelected;

            string kind;
            int delivered;
            int required;
            Color kindColor;
            // Counts are computed first because the progress label and both bars reuse delivered
            // and required.
            GetPresentation(process, out kind, out delivered, out required, out kindColor);

            string title = GetTitle(process);
            string progress = GetProgressLabel(process, delivered, required);

            if (_titleText != null)
                _titleText.text = title;

            if (_titleTmpText != null)
                _titleTmpText.text = title;

            if (_kindTmpText != null)
                _kindTmpText.text = kind;

            if (_progressTmpText != null)
                _progressTmpText.text = progress;

            // The ratio is clamped: 3 of 4 gives 0.75, an over-delivery of 5 of 4 gives 1, and
            // required 0 gives 0 instead of dividing by zero.
            if (_progressFill != null)
                _progressFill.fillAmount = required > 0 ? Mathf.Clamp01((float)delivered / required) : 0f;

            if (_progressSlider != null)
            {
                // The slider only displays progress. SetValueWithoutNotify keeps its
                // onValueChanged listeners from firing.
                _progressSlider.interactable = false;
                _progressSlider.SetValueWithoutNotify(required > 0 ? Mathf.Clamp01((float)delivered / required) : 0f);
            }

            if (_kindMarker != null)
                _kindMarker.color = kindColor;

            bool hasStockman = assignedStockmanCount > 0;
            _hasStockman = hasStockman;

            // Status priority is: no process, then assigned stockmen, then a player skip, then
            // cannot be assigned, then waiting. A row with a stockman shows the remove prompt even
            // when it is also marked as skipped.
            if (_statusText != null)
            {
                if (process == null)
                {
                    _statusText.text = string.Empty;
                }
                else if (hasStockman)
                {
                    _statusText.text = assignedStockmanCount == 1
                        ? "Складист работает — клик снять"
                        : $"Складистов: {assignedStockmanCount} — клик снять одного";
                }
                else if (assignmentSuppressed)
                {
                    _statusText.text = "Пропущено игроком — клик назначить";
                }
                else if (!process.CanBeAssigned)
                {
                    _statusText.text = "Нельзя назначить";
                }
                else
                {
                    _statusText.text = "Ждёт складиста";
                }
            }

            // When the legacy text exists its result is copied; otherwise GetWorkerStatus builds
            // the same string with the same priority order.
            if (_statusTmpText != null)
                _statusTmpText.text = _statusText != null
                    ? _statusText.text
                    : GetWorkerStatus(process, assignedStockmanCount, assignmentSuppressed);

            if (_stockTmpText != null)
            {
                // Shows whether the process has its full remaining stock of monsters; it is empty
                // for a null process.
                _stockTmpText.text = process == null
                    ? string.Empty
                    : process.HasFullRemainingStock
                        ? "Монстров хватает"
                        : "Ожидает монстров";
            }

            if (_workerTmpText != null)
                _workerTmpText.text = GetStockmanCountText(assignedStockmanCount);

            if (_assignmentButtonTmpText != null)
                _assignmentButtonTmpText.text = hasStockman ? "снять" : "назначить";

            if (_assignmentButtonImage != null)
            {
                Sprite targetSprite = hasStockman ? _removeButtonSprite : _assignButtonSprite;
                // If the matching sprite is unassigned, the image keeps whatever sprite it already
                // had.
                if (targetSprite != null)
                    _assignmentButtonImage.sprite = targetSprite;
            }

            if (_busyIcon != null)
                _busyIcon.SetActive(hasStockman);

            // The focus mark follows the player-skip flag alone, whatever the stockman count.
            if (_focusMark != null)
                _focusMark.SetActive(assignmentSuppressed);

            // The row is clickable when the process can take a stockman or already has one to
            // remove. OnSelectClicked checks the same condition again.
            if (_selectButton != null)
                _selectButton.interactable = process != null && (process.CanBeAssigned || hasStockman);
        }

        private void OnSelectClicked()
        {
            // CanBeAssigned is read live from the process, while the stockman flag comes from the
            // last Bind.
            if (_process == null || (!_process.CanBeAssigned && !_hasStockman))
                return;

            _onSelected?.Invoke(_process);
        }

        /// <summary>
        /// Matches the legacy status branch: one stockman and several stockmen get different
        /// removal prompts.
        /// </summary>
        private static string GetWorkerStatus(
            IWarehouseProcess process,
            int assignedStockmanCount,
            bool assignmentSuppressed)
        {
            if (process == null) return string.Empty;
            if (assignedStockmanCount == 1) return "Складист работает — клик снять";
            if (assignedStockmanCount > 1) return $"Складистов: {assignedStockmanCount} — клик снять одного";
            if (assignmentSuppressed) return "Пропущено игроком — клик назначить";
            if (!process.CanBeAssigned) return "Нельзя назначить";
            return "Ждёт складиста";
        }

        /// <summary>
        /// Chooses the Russian plural form of the stockman word. Examples: 1 and 21 take the
        /// singular, 3 and 24 the form for two to four, and 5, 12 and 111 the genitive plural. Zero
        /// and negative counts give the "no stockman" text.
        /// </summary>
        private static string GetStockmanCountText(int count)
        {
            if (count <= 0)
                return "нет кладовщика";

            int lastTwoDigits = count % 100;
            int lastDigit = count % 10;

            // The 11–14 range is checked before the last digit, so 11, 12 and 112 do not fall into
            // the singular or two-to-four forms.
            if (lastTwoDigits >= 11 && lastTwoDigits <= 14)
                return $"{count} кладовщиков";

            if (lastDigit == 1)
                return $"{count} кладовщик";

            if (lastDigit >= 2 && lastDigit <= 4)
                return $"{count} кладовщика";

            return $"{count} кладовщиков";
        }

        /// <summary>
        /// Basic orders use the order's client label, and special orders use the customer's name or
        /// a fixed fallback when there is no customer. Selection and mutation get fixed names, and
        /// any other process uses its own DisplayName.
        /// </summary>
        private static string GetTitle(IWarehouseProcess process)
        {
            switch (process)
            {
                case BasicOrderWarehouseProcess basicOrder:
                    return basicOrder.Order.ClientLabel;

                case SpecialOrderWarehouseProcess specialOrder:
                    return specialOrder.Order.Customer != null
                        ? specialOrder.Order.Customer.DisplayName
                        : "Особый заказ";

                case SelectionWarehouseProcess _:
                    return "Селекция";

                case MutationWarehouseProcess _:
                    return "Мутация";

                default:
                    return process == null ? "Процесс" : process.DisplayName;
            }
        }

        private static string GetProgressLabel(IWarehouseProcess process, int delivered, int required)
        {
            switch (process)
            {
                case BasicOrderWarehouseProcess basicOrder:
                    return $"{basicOrder.Order.MonsterLabel} {delivered}/{required}";

                case SpecialOrderWarehouseProcess specialOrder:
                    // Example: positions A with 1 of 2 and B with 0 of 3 render as "A 1/2 · B
                    // 0/3". With no non-null positions the label falls back to the summed totals.
                    System.Text.StringBuilder specialParts = new System.Text.StringBuilder();

                    // Показываем все живые роли заказа. Отсутствующие роли не
                    // создают пустых разделителей, чтобы компактная карточка
                    // оставалась читаемой при любом количестве позиций.
                    for (int i = 0; i < specialOrder.Order.Positions.Count; i++)
                    {
                        SpecialOrderPosition position = specialOrder.Order.Positions[i];
                        if (position == null)
                            continue;

                        if (specialParts.Length > 0)
                            specialParts.Append(" · ");

                        specialParts.Append(position.DisplayLabel);
                        specialParts.Append(' ');
                        specialParts.Append(position.Reserved);
                        specialParts.Append('/');
                        specialParts.Append(position.Required);
                    }

                    return specialParts.Length > 0
                        ? specialParts.ToString()
                        : $"Монстр {delivered}/{required}";

                case SelectionWarehouseProcess selection:
                    // Selection shows its source and antipode counts separately instead of the
                    // combined totals from GetPresentation.
                    return $"{selection.Source.DisplayName} {selection.DeliveredSource}/{selection.RequiredSource} · "
                        + $"{selection.Antipode.DisplayName} {selection.DeliveredAntipode}/{selection.RequiredAntipode}";

                case MutationWarehouseProcess mutation:
                    // Mutation uses the cradle-based counts from GetPresentation, which are 0/0
                    // when there is no cradle.
                    return $"{mutation.BaseMonster.DisplayName} {delivered}/{required}";

                default:
                    return $"{delivered}/{required}";
            }
        }

        private void GetPresentation(
            IWarehouseProcess process,
            out string kind,
            out int delivered,
            out int required,
            out Color kindColor)
        {
            // These defaults are what a null or unrecognized process gets: a generic label, 0/0
            // progress and the basic color.
            kind = "ПРОЦЕСС";
            delivered = 0;
            required = 0;
            kindColor = _basicColor;

            switch (process)
            {
                case BasicOrderWarehouseProcess basicOrder:
                    // Old and current basic orders differ only in their label; both keep the basic
                    // color.
                    kind = basicOrder.Priority == WarehouseProcessPriority.OldBasicOrder
                        ? "СТАРЫЙ ЗАКАЗ"
                        : "ОБЫЧНЫЙ ЗАКАЗ";
                    delivered = basicOrder.Order.Reserved;
                    required = basicOrder.Order.Required;
                    break;

                case SpecialOrderWarehouseProcess specialOrder:
                    kind = "ОСОБЫЙ ЗАКАЗ";
                    kindColor = _specialColor;

                    for (int i = 0; i < specialOrder.Order.Positions.Count; i++)
                    {
                        SpecialOrderPosition position = specialOrder.Order.Positions[i];
                        if (position == null)
                            continue;

                        // Totals over non-null positions: 1 of 2 and 0 of 3 give 1/5.
                        delivered += position.Reserved;
                        required += position.Required;
                    }
                    break;

                case SelectionWarehouseProcess selection:
                    kind = "СЕЛЕКЦИЯ";
                    kindColor = _selectionColor;
                    delivered = selection.DeliveredSource + selection.DeliveredAntipode;
                    required = selection.RequiredSource + selection.RequiredAntipode;
                    break;

                case MutationWarehouseProcess mutation:
                    kind = "МУТАЦИЯ";
                    kindColor = _mutationColor;
                    // Required is delivered plus remaining: 2 delivered with 3 remaining gives
                    // 2/5. Without a cradle both counts are 0, so the bars stay empty.
                    delivered = mutation.Cradle != null ? mutation.Cradle.DeliveredCount : 0;
                    required = mutation.Cradle != null
                        ? mutation.Cradle.DeliveredCount + mutation.Cradle.RemainingToDeliver
                        : 0;
                    break;
            }
        }
    }
}
