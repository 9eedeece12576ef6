/*
 * Shares one full-screen, nearly transparent button among all panels, which closes whichever panel
 * showed it most recently. All state is static: _currentOwner says which instance holds the
 * backdrop, and _root, _image and the arming fields belong to the single GameObject. Show
 * reparents the object to the host's canvas, moves it behind the canvas's other children and turns
 * its raycasts on only one frame later through a coroutine on the host. A click calls the owner's
 * dismiss callback only after that arming step. Hide from a non-owner does nothing, so a closing
 * panel cannot remove a newer panel's backdrop.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Прозрачный слой вне панели: клик по области снаружи закрывает контракты
    /// (без чёрного затемнения).
    /// На мобильном HUD снизу (~60px) исключается из дорожки, чтобы «Найм»/«Миссии» не закрывали Продажи сами.
    /// Только один backdrop активен (показ новой панели закрывает предыдущую).
    /// </summary>
    internal sealed class OrdersPanelDismissBackdrop
    {
        /// <summary>Высота зоны снизу, куда backdrop не ставится (дорожка Найм/Миссии + отступ).</summary>
        private const float BottomHudSafeHeight = 60f;

        private static OrdersPanelDismissBackdrop _currentOwner;
        private static MonoBehaviour _armHost;
        private static GameObject _root;
        private static Image _image;
        private static Coroutine _armRoutine;
        private static bool _armed;

        private readonly MonoBehaviour _host;
        private readonly System.Action _onDismiss;

        /// <summary>
        /// Runs before scene load on play start, so statics left from an earlier play session do
        /// not point at destroyed objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _currentOwner = null;
            _armHost = null;
            _root = null;
            _image = null;
            _armRoutine = null;
            _armed = false;
        }

        public OrdersPanelDismissBackdrop(MonoBehaviour host, System.Action onDismiss)
        {
            _host = host;
            _onDismiss = onDismiss;
        }

        public void Show()
        {
            Ensure();
            if (_root == null)
            {
                return;
            }

            // Cancels an arm still pending for the previous owner before this instance takes
            // ownership.
            StopArming();
            _currentOwner = this;
            _root.name = "PanelOutsideClickBackdrop (" + _host.name + ")";
            _root.SetActive(true);
            // Raycasts stay off in this frame, so input from the frame that opened the panel
            // cannot reach the backdrop.
            SetRaycastEnabled(false);
            // As the first sibling it sits behind the canvas's other children, so clicks on the
            // panel itself reach the panel and not the backdrop.
            _root.transform.SetAsFirstSibling();
            _armed = false;

            // StartCoroutine needs an active host; an inactive host leaves the backdrop visible
            // but never armed, so clicks do nothing.
            if (_host != null && _host.isActiveAndEnabled)
            {
                _armHost = _host;
                _armRoutine = _host.StartCoroutine(ArmNextFrame());
            }
        }

        public void Hide()
        {
            if (_currentOwner != this)
            {
                return;
            }

            Deactivate();
        }

        public static void ForceHide()
        {
            Deactivate();
        }

        private static void Deactivate()
        {
            StopArming();
            _armed = false;
            _currentOwner = null;
            SetRaycastEnabled(false);
            if (_root != null)
            {
                _root.SetActive(false);
                _root.name = "PanelOutsideClickBackdrop";
            }
        }

        private IEnumerator ArmNextFrame()
        {
            yield return null;
            // Arms only if no other Show or Hide changed ownership during the wait frame.
            if (_currentOwner == this)
            {
                _armed = true;
                SetRaycastEnabled(true);
            }

            _armRoutine = null;
            _armHost = null;
        }

        private static void SetRaycastEnabled(bool enabled)
        {
            if (_image != null)
            {
                _image.raycastTarget = enabled;
            }
        }

        private void Ensure()
        {
            if (_host == null)
            {
                return;
            }

            // Parents to the host's canvas when there is one, so the stretched rect covers the
            // canvas and not just the panel.
            var parent = _host.transform;
            var canvas = _host.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                parent = canvas.transform;
            }

            if (_root != null)
            {
                if (_image == null)
                {
                    _image = _root.GetComponent<Image>();
                }

                // The object is reused, so it moves to the canvas of whichever panel shows it.
                if (_root.transform.parent != parent)
                {
                    _root.transform.SetParent(parent, false);
                }

                return;
            }

            var go = new GameObject(
                "PanelOutsideClickBackdrop",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button))
            {
                layer = 5,
            };

            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Bottom edge starts 60 units up, so the bottom HUD strip stays clickable while a
            // panel is open.
            rt.offsetMin = new Vector2(0f, BottomHudSafeHeight);
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            _image = go.GetComponent<Image>();
            // An alpha of 0.01 keeps the backdrop practically invisible.
            _image.color = new Color(0f, 0f, 0f, 0.01f);
            _image.raycastTarget = false;

            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = _image;
            button.onClick.AddListener(OnClicked);

            _root = go;
            _root.SetActive(false);
        }

        private static void OnClicked()
        {
            // Clicks before arming, or after ownership has been cleared, are ignored.
            if (!_armed || _currentOwner == null)
            {
                return;
            }

            _currentOwner._onDismiss?.Invoke();
        }

        private static void StopArming()
        {
            if (_armRoutine != null && _armHost != null)
            {
                _armHost.StopCoroutine(_armRoutine);
            }

            _armRoutine = null;
            _armHost = null;
        }
    }
}
