/*
 * Plays a looping animated background for the main menu: sprite frames crossfade on a timer while
 * a centred root slowly scales in and out. EnsureReady loads the frames and builds or reuses a
 * Motion root holding Base and Overlay images, plus a LeftDim panel. OnEnable starts two
 * independent tween chains. The fade chain alternates ScheduleNext (a hold) and CrossfadeToNext (a
 * fade), and each step's completion callback starts the next. The breath chain alternates
 * BreathOut and BreathIn the same way. Setting _playing to false in OnDisable makes any pending
 * callback return without starting another tween.
 */
using RAID.Ralvelia.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace RAID.Ralvelia
{
    [DisallowMultipleComponent]
    public sealed class MainMenuAnimatedBackground : MonoBehaviour
    {
        private const string ResourcesFolder = "UI/MainMenu/AnimatedBg";
        /// <summary>
        /// Loaded from ResourcesFolder only when no usable frames were assigned or passed in.
        /// </summary>
        private static readonly string[] DefaultFrameNames =
        {
            "evilab_menu_bg_frame01",
            "evilab_menu_bg_frame02",
            "evilab_menu_bg_frame03",
            "evilab_menu_bg_frame04",
        };

        [SerializeField] private RectTransform _motionRoot;
        [SerializeField] private Image _baseImage;
        [SerializeField] private Image _overlayImage;
        [SerializeField] private Sprite[] _frames;

        [SerializeField] private float _holdSeconds = 1.4f;
        [SerializeField] private float _crossfadeSeconds = 1.15f;
        [SerializeField] private float _breathScale = 1.04f;
        [SerializeField] private float _breathSeconds = 9f;
        [SerializeField] private bool _pingPong = true;

        /// <summary>
        /// Index of the frame shown on the base image; it is kept across disable and enable, so
        /// playback resumes from the same frame.
        /// </summary>
        private int _index;
        /// <summary>
        /// Ping-pong step, +1 or -1, flipped by NextIndex at either end of the array.
        /// </summary>
        private int _direction = 1;
        private bool _playing;
        /// <summary>
        /// Plain objects used only as tween targets, so the fade and breath chains can be killed
        /// separately.
        /// </summary>
        private readonly object _fadeTarget = new object();
        private readonly object _breathTarget = new object();

        private void Awake()
        {
            EnsureReady();
        }

        private void OnEnable()
        {
            EnsureReady();
            if (!HasFrames())
                return;

            // EnsureReady has just shown frame 0; this replaces it with the remembered _index,
            // clamped in case the frame array has since become shorter.
            ApplyBase(_frames[Mathf.Clamp(_index, 0, _frames.Length - 1)] ?? _frames[0]);
            SetOverlayAlpha(0f);
            _playing = true;
            StartBreath();
            ScheduleNext();
        }

        private void OnDisable()
        {
            _playing = false;
            // Completion callbacks also check _playing, so a tween that is not stopped here still
            // cannot restart the loop.
            DOTween.Kill(_fadeTarget, false);
            DOTween.Kill(_breathTarget, false);
            if (_motionRoot != null)
                DOTween.Kill(_motionRoot, false);
        }

        private void OnDestroy()
        {
            DOTween.Kill(_fadeTarget, false);
            DOTween.Kill(_breathTarget, false);
            if (_motionRoot != null)
                DOTween.Kill(_motionRoot, false);
        }

        /// <summary>
        /// Resets playback to frame 0 and restarts the hold timer; the breath chain keeps running.
        /// When the component is inactive, only the frames and hierarchy are updated, and OnEnable
        /// applies them later.
        /// </summary>
        public void SetFrames(Sprite[] frames)
        {
            _frames = frames;
            EnsureHierarchy();
            if (!isActiveAndEnabled || !HasFrames())
                return;

            ApplyBase(_frames[0]);
            SetOverlayAlpha(0f);
            _index = 0;
            _direction = 1;
            DOTween.Kill(_fadeTarget, false);
            ScheduleNext();
        }

        /// <summary>
        /// Safe to call repeatedly, because EnsureHierarchy reuses children found by name. A null
        /// or empty argument keeps the current frames.
        /// </summary>
        public void EnsureReady(Sprite[] frames = null)
        {
            if (frames != null && frames.Length > 0)
                _frames = frames;
            if (!HasFrames())
                _frames = LoadDefaultFrames();

            EnsureHierarchy();
            if (HasFrames())
                ApplyBase(_frames[0]);
            SetOverlayAlpha(0f);
        }

        /// <summary>
        /// Slots whose sprite fails to load stay null and are skipped during playback. Null is
        /// returned only when no sprite loads at all, so HasFrames remains false.
        /// </summary>
        private static Sprite[] LoadDefaultFrames()
        {
            var loaded = new Sprite[DefaultFrameNames.Length];
            var count = 0;
            for (var i = 0; i < DefaultFrameNames.Length; i++)
            {
                var sprite = Resources.Load<Sprite>(ResourcesFolder + "/" + DefaultFrameNames[i]);
                loaded[i] = sprite;
                if (sprite != null)
                    count++;
            }

            return count > 0 ? loaded : null;
        }

        private void EnsureHierarchy()
        {
            var parentRt = GetComponent<RectTransform>();
            if (parentRt == null)
                parentRt = gameObject.AddComponent<RectTransform>();
            StretchFull(parentRt);

            // Reuse a Motion child left by an earlier call or saved in the scene before creating a
            // new one.
            if (_motionRoot == null)
            {
                var existing = transform.Find("Motion");
                if (existing != null)
                    _motionRoot = existing as RectTransform;
            }

            if (_motionRoot == null)
            {
                var motion = new GameObject("Motion", typeof(RectTransform)) { layer = 5 };
                motion.transform.SetParent(transform, false);
                _motionRoot = motion.GetComponent<RectTransform>();
            }

            // The motion root has a fixed size and a centred pivot instead of stretching, so the
            // breath scale grows and shrinks around the screen centre.
            _motionRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _motionRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _motionRoot.pivot = new Vector2(0.5f, 0.5f);
            _motionRoot.anchoredPosition = Vector2.zero;
            _motionRoot.sizeDelta = new Vector2(1980f, 1120f);
            _motionRoot.localScale = Vector3.one;

            // Base sits at sibling 0 and Overlay at sibling 1, so the overlay draws on top while
            // it fades in.
            _baseImage = EnsureLayer(_motionRoot, "Base", 0);
            _overlayImage = EnsureLayer(_motionRoot, "Overlay", 1);

            var leftDim = transform.Find("LeftDim");
            if (leftDim == null)
            {
                var go = new GameObject("LeftDim", typeof(RectTransform), typeof(Image)) { layer = 5 };
                go.transform.SetParent(transform, false);
                leftDim = go.transform;
            }

            (leftDim as RectTransform).anchorMin = new Vector2(0f, 0f);
            (leftDim as RectTransform).anchorMax = new Vector2(0.42f, 1f);
            (leftDim as RectTransform).offsetMin = Vector2.zero;
            (leftDim as RectTransform).offsetMax = Vector2.zero;
            (leftDim as RectTransform).SetAsLastSibling();

            var dim = leftDim.GetComponent<Image>();
            dim.color = new Color(0.02f, 0.03f, 0.08f, 0.28f);
            dim.raycastTarget = false;

            var rootImage = GetComponent<Image>();
            // An Image on the root object itself is hidden so it cannot draw behind the generated
            // layers.
            if (rootImage != null && rootImage != _baseImage && rootImage != _overlayImage && rootImage != dim)
                rootImage.enabled = false;
        }

        private static Image EnsureLayer(RectTransform parent, string name, int sibling)
        {
            var t = parent.Find(name);
            if (t == null)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
                go.transform.SetParent(parent, false);
                t = go.transform;
            }

            t.SetSiblingIndex(sibling);
            StretchFull(t as RectTransform);
            var img = t.GetComponent<Image>();
            // White with full alpha clears any tint or leftover fade on a reused layer. Images
            // ignore raycasts so the background never blocks menu clicks.
            img.color = Color.white;
            img.preserveAspect = false;
            img.raycastTarget = false;
            return img;
        }

        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// True as soon as one non-null sprite exists, even if other slots are null.
        /// </summary>
        private bool HasFrames()
        {
            if (_frames == null || _frames.Length == 0)
                return false;

            for (var i = 0; i < _frames.Length; i++)
            {
                if (_frames[i] != null)
                    return true;
            }

            return false;
        }

        private void ScheduleNext()
        {
            // With fewer than two real frames there is nothing to fade to, so the base image stays
            // static.
            if (!_playing || !HasFrames() || CountValidFrames() < 2)
                return;

            DOTween.Kill(_fadeTarget, false);
            // A tween with an empty setter acts purely as a timer: after _holdSeconds (at least
            // 0.05 s, 1.4 s by default) it calls CrossfadeToNext.
            DOTween.To(_ => { }, Mathf.Max(0.05f, _holdSeconds), Ease.Linear, _fadeTarget)
                .OnComplete(CrossfadeToNext);
        }

        private void CrossfadeToNext()
        {
            if (!_playing || !HasFrames() || CountValidFrames() < 2)
                return;

            var next = NextIndex();
            var sprite = _frames[next];
            // A null slot is skipped without a fade: the index moves past it and a new hold
            // begins.
            if (sprite == null)
            {
                _index = next;
                ScheduleNext();
                return;
            }

            if (_overlayImage != null)
            {
                _overlayImage.sprite = sprite;
                // The overlay starts fully transparent with the next sprite, then the tween value
                // raises its alpha over the fade duration.
                _overlayImage.color = new Color(1f, 1f, 1f, 0f);
            }

            DOTween.Kill(_fadeTarget, false);
            var duration = Mathf.Max(0.05f, _crossfadeSeconds);
            DOTween.To(t => SetOverlayAlpha(t), duration, Ease.InOutSine, _fadeTarget)
                .OnComplete(() =>
                {
                    // Once the fade ends, the base takes the same sprite and the overlay is
                    // cleared. Both show one image at that moment, so the swap is invisible.
                    ApplyBase(sprite);
                    SetOverlayAlpha(0f);
                    _index = next;
                    ScheduleNext();
                });
        }

        private int CountValidFrames()
        {
            if (_frames == null)
                return 0;
            var count = 0;
            for (var i = 0; i < _frames.Length; i++)
            {
                if (_frames[i] != null)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// In loop mode it scans forward with wraparound for the next non-null slot. With n = 4,
        /// _index = 2 and frame 3 null, it tries 3, then returns 0.
        /// </summary>
        private int NextIndex()
        {
            var n = _frames.Length;
            if (n <= 1)
                return 0;

            if (!_pingPong)
            {
                for (var step = 1; step <= n; step++)
                {
                    var candidate = (_index + step) % n;
                    if (_frames[candidate] != null)
                        return candidate;
                }

                return _index;
            }

            // Ping-pong with n = 4 yields 0,1,2,3,2,1,0,1. At index 3 with direction +1, the
            // target 4 is out of range, so the direction becomes -1 and the target becomes 2.
            var target = _index + _direction;
            if (target >= n)
            {
                _direction = -1;
                target = n - 2;
            }
            else if (target < 0)
            {
                _direction = 1;
                target = 1;
            }

            target = Mathf.Clamp(target, 0, n - 1);
            // If the ping-pong target is a null slot, it falls back to the first non-null frame.
            if (_frames[target] == null)
            {
                for (var i = 0; i < n; i++)
                {
                    if (_frames[i] != null)
                        return i;
                }
            }

            return target;
        }

        private void ApplyBase(Sprite sprite)
        {
            if (_baseImage == null || sprite == null)
                return;

            _baseImage.sprite = sprite;
            _baseImage.color = Color.white;
        }

        private void SetOverlayAlpha(float alpha)
        {
            if (_overlayImage == null)
                return;

            var c = _overlayImage.color;
            // Alpha is forced to 0 while the overlay has no sprite, so an empty Image is never
            // drawn as a visible rectangle.
            c.a = _overlayImage.sprite == null ? 0f : Mathf.Clamp01(alpha);
            _overlayImage.color = c;
        }

        private void StartBreath()
        {
            if (_motionRoot == null)
                return;

            DOTween.Kill(_breathTarget, false);
            DOTween.Kill(_motionRoot, false);
            // Resetting the scale first makes every breath cycle start from 1, even after being
            // interrupted mid-tween.
            _motionRoot.localScale = Vector3.one;
            BreathOut();
        }

        private void BreathOut()
        {
            if (!_playing || _motionRoot == null)
                return;

            // Each half of the cycle lasts _breathSeconds / 2, at least 0.5 s. With the defaults,
            // the scale goes from 1 to 1.04 over 4.5 s, then BreathIn brings it back over 4.5 s.
            var half = Mathf.Max(0.5f, _breathSeconds * 0.5f);
            DOTween.To(t =>
                {
                    if (_motionRoot == null)
                        return;
                    var s = Mathf.LerpUnclamped(1f, _breathScale, t);
                    _motionRoot.localScale = new Vector3(s, s, 1f);
                }, half, Ease.InOutSine, _breathTarget)
                .OnComplete(BreathIn);
        }

        private void BreathIn()
        {
            if (!_playing || _motionRoot == null)
                return;

            var half = Mathf.Max(0.5f, _breathSeconds * 0.5f);
            DOTween.To(t =>
                {
                    if (_motionRoot == null)
                        return;
                    var s = Mathf.LerpUnclamped(_breathScale, 1f, t);
                    _motionRoot.localScale = new Vector3(s, s, 1f);
                }, half, Ease.InOutSine, _breathTarget)
                .OnComplete(BreathOut);
        }
    }
}
