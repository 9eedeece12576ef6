using System;
using UnityEngine;

namespace Landenia
{
    /// <summary>
    /// Превращает левый клик CameraController в выбор объекта. Клик по пустому месту снимает
    /// выбор. Подписчики (ремонт комнаты, назначение сотрудника) решают сами, что делать с выбранным.
    /// </summary>
    public class SelectionController : MonoBehaviour
    {
        [SerializeField]
        private CameraController _cameraController;

        public IInteractable Selected { get; private set; }

        /// <summary>
        /// Carries the new selection, null when it was cleared.
        /// </summary>
        public event Action<IInteractable> SelectionChanged;

        private void OnEnable()
        {
            if (_cameraController != null)
                _cameraController.Clicked += OnClicked;
        }

        private void OnDisable()
        {
            if (_cameraController != null)
                _cameraController.Clicked -= OnClicked;

            ClearSelection();
        }

        /// <summary>
        /// Raises SelectionChanged only when something was selected, so repeated clears stay quiet.
        /// </summary>
        public void ClearSelection()
        {
            if (Selected == null)
                return;

            Selected = null;
            SelectionChanged?.Invoke(null);
        }

        /// <summary>
        /// Every click is reported, even on the object already selected, so a listener can retry
        /// (for example hiring into the same room after earning the money).
        /// </summary>
        private void OnClicked(IInteractable interactable)
        {
            if (interactable == null)
            {
                ClearSelection();
                return;
            }

            Selected = interactable;
            SelectionChanged?.Invoke(interactable);
        }
    }
}
