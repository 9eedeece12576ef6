/*
 * Drives a main-menu button's look from pointer input: it swaps the image between the sprite set's
 * normal, hover, pressed and disabled variants and tweens a uniform scale. The pointer handlers
 * and SetInteractable only update the hover, pressed and interactable flags, then call
 * RefreshVisual, which derives both the sprite and the scale from those flags. Awake, or Setup for
 * code-built buttons, wires the image and button and snaps the visuals instantly. Every scale
 * change first kills the tweens on the transform, as does OnDestroy.
 */
using RAID.Ralvelia;
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image), typeof(Button))]
    public sealed class MainMenuSpriteButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private Image _image;
        [SerializeField] private Button _button;
        [SerializeField] private MainMenuButtonSpriteSet _sprites;

        /// <summary>
        /// A hovered button grows 4% and a pressed one shrinks 4%, each reached over 0.12 seconds.
        /// </summary>
        private const float HoverScale = 1.04f;
        private const float PushScale = 0.96f;
        private const float ScaleTweenDuration = 0.12f;
        private bool _hover;
        private bool _pressed;
        private bool _interactable = true;

        private void Awake()
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (_button == null)
            {
                _button = GetComponent<Button>();
            }

            if (_button != null)
            {
                // The Button's own transition is off so its tint or sprite swap does not compete
                // with RefreshVisual.
                _button.transition = Selectable.Transition.None;
                _interactable = _button.interactable;
            }

            if (_image != null)
            {
                _image.preserveAspect = true;
                // A white tint shows each sprite with its own colours.
                _image.color = Color.white;
            }

            RefreshVisual(true);
        }

        private void OnDestroy()
        {
            DOTween.Kill(transform, false);
        }

        public void Setup(Image image, Button button, MainMenuButtonSpriteSet sprites)
        {
            _image = image;
            _button = button;
            _sprites = sprites;

            if (_button != null)
            {
                _button.targetGraphic = _image;
                _button.transition = Selectable.Transition.None;
                _interactable = _button.interactable;
            }

            if (_image != null)
            {
                _image.preserveAspect = true;
                _image.color = Color.white;
                // The layout size is taken from the Normal sprite only, so every state variant
                // renders at that same size.
                ApplyLayoutSize(_sprites.Normal);
            }

            RefreshVisual(true);
        }

        public void SetInteractable(bool interactable)
        {
            _interactable = interactable;
            if (_button != null)
            {
                _button.interactable = interactable;
            }

            // Clearing the flags stops a stale hover or press from coming back when the button is
            // re-enabled.
            if (!interactable)
            {
                _hover = false;
                _pressed = false;
            }

            RefreshVisual(true);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!_interactable)
            {
                return;
            }

            // The select sound plays only on the change into hover, and it is skipped if no audio
            // service resolves.
            if (!_hover)
            {
                FmodAudioService.Resolve()?.PlayUiSelect();
            }
            _hover = true;
            RefreshVisual();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit and up are not gated on interactability, so the flags can always be cleared.
            _hover = false;
            _pressed = false;
            RefreshVisual();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!_interactable)
            {
                return;
            }

            _pressed = true;
            RefreshVisual();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            RefreshVisual();
        }

        private void RefreshVisual(bool instant = false)
        {
            if (_image == null)
            {
                return;
            }

            Sprite targetSprite = ResolveSprite();
            // A missing sprite leaves the current one in place.
            if (targetSprite != null)
            {
                _image.sprite = targetSprite;
            }

            float targetScale = ResolveScale();

            if (instant)
            {
                DOTween.Kill(transform, false);
                transform.localScale = Vector3.one * targetScale;
                return;
            }

            // The tween starts from the current scale, so an interrupted one carries on: pressing
            // at 1.02 mid-hover moves 1.02 to 0.96.
            float start = transform.localScale.x;
            DOTween.Kill(transform, false);
            DOTween.To(
                t => transform.localScale = Vector3.one * Mathf.LerpUnclamped(start, targetScale, t),
                ScaleTweenDuration,
                Ease.OutCubic,
                transform);
        }

        private Sprite ResolveSprite()
        {
            if (!_interactable)
            {
                // Disabled takes priority and falls back to Normal. After that, pressed beats
                // hover, and a missing Push or Active sprite falls through to the next case.
                return _sprites.Disabled != null ? _sprites.Disabled : _sprites.Normal;
            }
            if (_pressed && _sprites.Push != null)
            {
                return _sprites.Push;
            }
            if (_hover && _sprites.Active != null)
            {
                return _sprites.Active;
            }

            return _sprites.Normal;
        }

        private float ResolveScale()
        {
            // Scale follows the flags alone, so a button with no Push sprite still shrinks when
            // pressed.
            if (!_interactable)
            {
                return 1f;
            }
            if (_pressed)
            {
                return PushScale;
            }
            if (_hover)
            {
                return HoverScale;
            }

            return 1f;
        }

        private void ApplyLayoutSize(Sprite sprite)
        {
            if (sprite == null)
            {
                return;
            }

            // Sizing applies only when a LayoutElement is already present.
            LayoutElement layoutElement = GetComponent<LayoutElement>();
            if (layoutElement == null)
            {
                return;
            }

            float targetHeight = 52f;
            // The sprite is fitted to a 52-unit height while keeping its aspect, so a 200×100
            // sprite gives a scale of 0.52 and a width of 104. Max(1) guards against a zero
            // height.
            float scale = targetHeight / Mathf.Max(1f, sprite.rect.height);
            float preferredWidth = sprite.rect.width * scale;
            layoutElement.preferredWidth = preferredWidth;
            layoutElement.preferredHeight = targetHeight;
            layoutElement.minHeight = targetHeight;
            // Passing -1 leaves the minimum width unset for the layout system.
            layoutElement.minWidth = -1f;
        }
    }
}
