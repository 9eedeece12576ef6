// Stand-in for UnityEngine.Playables (PlayableDirector...) and the Timeline package (UnityEngine.Timeline): a director that plays an asset's duration on the player loop and sends its markers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace UnityEngine
{
    /// <summary>An id made from a string (its hash) or an int.</summary>
    public readonly struct PropertyName : IEquatable<PropertyName>
    {
        internal readonly int id;
        public PropertyName(string name) { id = name == null ? 0 : StringComparer.Ordinal.GetHashCode(name); }
        public bool Equals(PropertyName other) => id == other.id;
        public override bool Equals(object other) => other is PropertyName p && Equals(p);
        public override int GetHashCode() => id;
        public override string ToString() => "PropertyName(" + id + ")";
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    [Flags]
    public enum NotificationFlags : short { TriggerInEditMode = 1, Retroactive = 2, TriggerOnce = 4 }

    public struct Playable
    {
        public static Playable Null => default;
    }

    public interface IPlayableAsset { }
    public interface INotification { PropertyName id { get; } }
    public interface INotificationOptionProvider { NotificationFlags flags { get; } }
    public interface INotificationReceiver { void OnNotify(Playable origin, INotification notification, object context); }

    public abstract class PlayableAsset : ScriptableObject, IPlayableAsset
    {
        /// <summary>Unity's default: an asset without clips plays forever.</summary>
        public virtual double duration => double.PositiveInfinity;
    }

    /// <summary>
    /// Plays its asset on the player loop: time advances by (unscaled) delta time after each frame's LateUpdate;
    /// markers of a TimelineAsset's marker track that are passed are sent to the INotificationReceivers on
    /// this GameObject. At the end: Hold keeps the last time, Loop wraps, None stops (time 0, "stopped").
    /// </summary>
    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> s_Playing = new List<PlayableDirector>();
        static int s_LastFrame;

        public PlayableAsset playableAsset;
        public DirectorWrapMode extrapolationMode = DirectorWrapMode.None;
        public DirectorUpdateMode timeUpdateMode = DirectorUpdateMode.GameTime;
        /// <summary>
        /// No member of this class reads playOnAwake, so a director here starts only when Play is
        /// called, while Unity starts playback on awake when this is true.
        /// </summary>
        public bool playOnAwake = true;
        public double initialTime;

        [NonSerialized] double m_Time;
        [NonSerialized] PlayState m_State = PlayState.Paused;
        [NonSerialized] bool m_GraphValid, m_FromStart;
        [NonSerialized] readonly HashSet<IMarker> m_Fired = new HashSet<IMarker>();

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        public double duration => playableAsset != null ? playableAsset.duration : 0d;
        public double time { get => m_Time; set => m_Time = value; }

        public void Play()
        {
            if (playableAsset == null || m_State == PlayState.Playing) return;
            if (!m_GraphValid) { m_GraphValid = true; m_Fired.Clear(); }
            m_State = PlayState.Playing;
            m_FromStart = true;
            Hook();
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (m_State != PlayState.Playing) return;
            m_State = PlayState.Paused;
            paused?.Invoke(this);
        }

        public void Stop()
        {
            bool wasValid = m_GraphValid;
            m_State = PlayState.Paused;
            m_GraphValid = false;
            m_Time = initialTime;
            m_Fired.Clear();
            s_Playing.Remove(this);
            if (wasValid) stopped?.Invoke(this);
        }

        /// <summary>Shows the state at <see cref="time"/> (the stand-in has no tracks to apply; builds the graph).</summary>
        public void Evaluate() { if (playableAsset != null) m_GraphValid = true; }

        static void Hook()
        {
            if (Time.frameCount < s_LastFrame) s_Playing.Clear(); // EngineLoop.Reset: a new session
            EngineLoop.FrameEnded -= Tick;
            EngineLoop.FrameEnded += Tick;
        }

        static void Tick()
        {
            s_LastFrame = Time.frameCount;
            foreach (PlayableDirector d in s_Playing.ToArray())
            {
                if (d.m_Destroyed) { s_Playing.Remove(d); continue; }
                if (d.m_State != PlayState.Playing) { s_Playing.Remove(d); continue; }
                if (!d.isActiveAndEnabled || d.timeUpdateMode == DirectorUpdateMode.Manual) continue;
                // DSPClock is advanced by unscaled delta time here, while Unity advances such a
                // director by the audio DSP clock.
                d.Advance(d.timeUpdateMode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
            }
        }

        void Advance(float dt)
        {
            double from = m_Time, to = from + dt, end = duration;
            bool fromStart = m_FromStart;
            m_FromStart = false;
            if (fromStart) SendRetroactive(from);
            if (to < end) { m_Time = to; Send(from, to, fromStart); return; }

            switch (extrapolationMode)
            {
                case DirectorWrapMode.Hold:
                    m_Time = end;
                    Send(from, end, fromStart);
                    break;
                case DirectorWrapMode.Loop:
                    m_Time = end;
                    if (!Send(from, end, fromStart)) return;
                    foreach (IMarker m in m_Fired.ToArray()) if (!HasFlag(m, NotificationFlags.TriggerOnce)) m_Fired.Remove(m);
                    m_Time = end > 0d ? (to - end) % end : 0d;
                    Send(0d, m_Time, true);
                    break;
                default:
                    m_Time = end;
                    if (Send(from, end, fromStart)) Stop();
                    break;
            }
        }

        IEnumerable<IMarker> Markers()
        {
            var track = (playableAsset as TimelineAsset)?.markerTrack;
            return track != null ? track.GetMarkers().OrderBy(m => m.time).ToArray() : Array.Empty<IMarker>();
        }

        static bool HasFlag(IMarker m, NotificationFlags f) => m is INotificationOptionProvider p && (p.flags & f) != 0;

        void SendRetroactive(double before)
        {
            foreach (IMarker m in Markers())
                if (m.time < before && HasFlag(m, NotificationFlags.Retroactive) && !m_Fired.Contains(m) && !Notify(m)) return;
        }

        /// <summary>Sends the markers in (from, to] ([from, to] when starting); false once playback was paused, stopped or moved by a receiver.</summary>
        bool Send(double from, double to, bool includeFrom)
        {
            foreach (IMarker m in Markers())
            {
                bool inside = (includeFrom ? m.time >= from : m.time > from) && m.time <= to;
                if (inside && !(HasFlag(m, NotificationFlags.TriggerOnce) && m_Fired.Contains(m)) && !Notify(m)) return false;
            }
            return true;
        }

        bool Notify(IMarker marker)
        {
            m_Fired.Add(marker);
            if (!(marker is INotification n)) return true;
            double t = m_Time;
            foreach (INotificationReceiver r in gameObject.GetComponents<INotificationReceiver>())
            {
                if (r is Behaviour b && !b.isActiveAndEnabled) continue;
                // Receivers get Playable.Null as origin here, while Unity passes the playable that
                // sent the notification.
                try { r.OnNotify(Playable.Null, n, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return m_State == PlayState.Playing && m_Time == t && !m_Destroyed;
        }
    }
}

namespace UnityEngine.Timeline
{
    public interface IMarker
    {
        double time { get; set; }
        TrackAsset parent { get; }
        void Initialize(TrackAsset parent);
    }

    public abstract class Marker : ScriptableObject, IMarker
    {
        [SerializeField] double m_Time;
        [NonSerialized] TrackAsset m_Parent;

        public double time { get => m_Time; set => m_Time = Math.Max(0d, value); }
        public TrackAsset parent => m_Parent;
        public virtual void OnInitialize(TrackAsset aPent) { }
        void IMarker.Initialize(TrackAsset parentTrack) { m_Parent = parentTrack; OnInitialize(parentTrack); }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        [SerializeField] List<ScriptableObject> m_Markers = new List<ScriptableObject>();

        public IEnumerable<IMarker> GetMarkers() => m_Markers.OfType<IMarker>().ToArray();

        public T CreateMarker<T>(double time) where T : ScriptableObject, IMarker
        {
            var marker = CreateInstance<T>();
            marker.time = time;
            marker.Initialize(this);
            m_Markers.Add(marker);
            return marker;
        }

        public override double duration => m_Markers.OfType<IMarker>().Select(m => m.time).DefaultIfEmpty(0d).Max();
    }

    public class MarkerTrack : TrackAsset { }

    /// <summary>A timeline: its duration is fixedDuration (FixedLength) or reaches its last marker (BasedOnClips).</summary>
    public class TimelineAsset : PlayableAsset
    {
        public enum DurationMode { BasedOnClips, FixedLength }

        [SerializeField] MarkerTrack m_MarkerTrack;

        public DurationMode durationMode = DurationMode.BasedOnClips;
        public double fixedDuration;

        public MarkerTrack markerTrack => m_MarkerTrack;
        public void CreateMarkerTrack() { if (m_MarkerTrack == null) m_MarkerTrack = CreateInstance<MarkerTrack>(); }

        public override double duration =>
            durationMode == DurationMode.FixedLength ? fixedDuration : (m_MarkerTrack != null ? m_MarkerTrack.duration : 0d);
    }
}
