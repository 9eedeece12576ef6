// Stand-in for the FMOD for Unity package (FMOD, FMOD.Studio, FMODUnity): a silent sound device; started events are logged as "[fmod] <path>".
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT
    {
        OK = 0, ERR_FILE_NOTFOUND = 18, ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31,
        ERR_EVENT_NOTFOUND = 74, ERR_STUDIO_UNINITIALIZED = 75, ERR_STUDIO_NOT_LOADED = 76
    }

    [Serializable]
    public struct GUID : IEquatable<GUID>
    {
        public int Data1, Data2, Data3, Data4;

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
        public bool Equals(GUID other) => Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        public override bool Equals(object obj) => obj is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);

        public override string ToString()
        {
            var b = new byte[16];
            BitConverter.GetBytes(Data1).CopyTo(b, 0); BitConverter.GetBytes(Data2).CopyTo(b, 4);
            BitConverter.GetBytes(Data3).CopyTo(b, 8); BitConverter.GetBytes(Data4).CopyTo(b, 12);
            return new Guid(b).ToString("B");
        }
    }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    /// <summary>The Studio system handle; every "vca:/" path exists and keeps its volume.</summary>
    public struct System
    {
        public IntPtr handle;
        public System(IntPtr ptr) { handle = ptr; }

        public RESULT getVCA(string path, out VCA vca)
        {
            vca = default;
            // Any path under "vca:/" succeeds. FMOD returns an error for a VCA that no loaded bank
            // defines.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("vca:/", StringComparison.Ordinal)) return RESULT.ERR_EVENT_NOTFOUND;
            vca = new VCA(path);
            return RESULT.OK;
        }
    }

    public struct VCA
    {
        internal string m_Path;
        internal VCA(string path) { m_Path = path; }
        public RESULT setVolume(float volume)
        {
            if (m_Path == null) return RESULT.ERR_INVALID_HANDLE;
            FMODUnity.RuntimeManager.s_VcaVolumes[m_Path] = volume;
            return RESULT.OK;
        }
    }

    public struct EventDescription
    {
        internal string m_Path;
        internal EventDescription(string path) { m_Path = path; }
        public RESULT loadSampleData() => m_Path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }

    /// <summary>A handle into the stand-in's instance table; release() invalidates it.</summary>
    public struct EventInstance
    {
        internal sealed class State
        {
            public string path;
            public PLAYBACK_STATE playback = PLAYBACK_STATE.STOPPED;
        }

        internal static readonly Dictionary<IntPtr, State> s_Instances = new Dictionary<IntPtr, State>();
        static long s_Next;

        public IntPtr handle;
        public EventInstance(IntPtr ptr) { handle = ptr; }

        internal static EventInstance Create(string path)
        {
            var ptr = new IntPtr(++s_Next);
            s_Instances[ptr] = new State { path = path };
            return new EventInstance(ptr);
        }

        State Get() => handle != IntPtr.Zero && s_Instances.TryGetValue(handle, out State s) ? s : null;

        public bool isValid() => Get() != null;
        public void clearHandle() => handle = IntPtr.Zero;

        public RESULT start()
        {
            State s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.playback = PLAYBACK_STATE.PLAYING;
            Debug.Log("[fmod] " + s.path);
            return RESULT.OK;
        }
        public RESULT stop(STOP_MODE mode)
        {
            State s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.playback = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }
        public RESULT release() => s_Instances.Remove(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }
}

namespace FMODUnity
{
    using FMOD.Studio;

    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        // Data written for the stand-in names events by path; a reference with a path is not null.
        public bool IsNull => Guid.IsNull && string.IsNullOrEmpty(Path);
        public override string ToString() => string.Format("{0} {1}", Guid, Path);
    }

    public class EventNotFoundException : Exception
    {
        public FMOD.GUID Guid;
        public string Path;
        public EventNotFoundException(string path) : base("[FMOD] Event not found: " + path) { Path = path; }
        public EventNotFoundException(FMOD.GUID guid) : base("[FMOD] Event not found: " + guid) { Guid = guid; }
    }

    public class BankLoadException : Exception
    {
    }

    /// <summary>Marks the camera that listens; nothing is heard in the stand-in.</summary>
    public class StudioListener : MonoBehaviour { }

    /// <summary>
    /// The FMOD runtime: always initialised, banks load at once, every "event:/" path exists (its GUID is
    /// derived from the path), started events and one-shots write "[fmod] path" to the log.
    /// </summary>
    public class RuntimeManager : MonoBehaviour
    {
        internal static readonly Dictionary<string, float> s_VcaVolumes = new Dictionary<string, float>();
        static readonly HashSet<string> s_Banks = new HashSet<string>();
        static readonly Dictionary<FMOD.GUID, string> s_Paths = new Dictionary<FMOD.GUID, string>();

        public static FMOD.Studio.System StudioSystem => new FMOD.Studio.System(new IntPtr(1));

        /// <summary>
        /// The bank is only recorded by name. FMODUnity reads the bank file and throws
        /// BankLoadException when it cannot load it.
        /// </summary>
        public static void LoadBank(string bankName, bool loadSamples = false) { if (!string.IsNullOrEmpty(bankName)) s_Banks.Add(bankName); }
        public static void LoadBank(TextAsset asset, bool loadSamples = false) { if (asset != null) s_Banks.Add(asset.name ?? ""); }
        /// <summary>
        /// This returns at once because nothing is loaded, whereas FMODUnity blocks until sample
        /// data has finished loading.
        /// </summary>
        public static void WaitForAllSampleLoading() { }

        static string PathOf(FMOD.GUID guid) => s_Paths.TryGetValue(guid, out string p) ? p : guid.ToString();

        static string Check(string path)
        {
            // Any "event:/" path or string starting with "{" passes. FMODUnity throws
            // EventNotFoundException for an event that is missing from the loaded banks.
            if (string.IsNullOrEmpty(path) || !(path.StartsWith("event:/", StringComparison.Ordinal) || path.StartsWith("{", StringComparison.Ordinal)))
                throw new EventNotFoundException(path);
            return path;
        }

        public static EventDescription GetEventDescription(string path) => new EventDescription(Check(path));

        public static EventInstance CreateInstance(string path) => EventInstance.Create(Check(path));
        public static EventInstance CreateInstance(FMOD.GUID guid) => EventInstance.Create(guid.IsNull ? throw new EventNotFoundException(guid) : PathOf(guid));

        public static void PlayOneShot(string path, Vector3 position = new Vector3()) => Debug.Log("[fmod] " + Check(path));
    }
}
