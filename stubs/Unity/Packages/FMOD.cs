// Stand-in for the FMOD for Unity package (FMOD, FMOD.Studio, FMODUnity): a silent sound device; started events are logged as "[fmod] <path>".
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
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

        public GUID(Guid guid)
        {
            byte[] b = guid.ToByteArray();
            Data1 = BitConverter.ToInt32(b, 0); Data2 = BitConverter.ToInt32(b, 4);
            Data3 = BitConverter.ToInt32(b, 8); Data4 = BitConverter.ToInt32(b, 12);
        }

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
        public static GUID Parse(string s) => new GUID(new Guid(s));
        public bool Equals(GUID other) => Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        public override bool Equals(object obj) => obj is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);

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
        public bool isValid() => handle != IntPtr.Zero;

        public RESULT getVCA(string path, out VCA vca)
        {
            vca = default;
            if (string.IsNullOrEmpty(path) || !path.StartsWith("vca:/", StringComparison.Ordinal)) return RESULT.ERR_EVENT_NOTFOUND;
            vca = new VCA(path);
            return RESULT.OK;
        }
    }

    public struct VCA
    {
        internal string m_Path;
        internal VCA(string path) { m_Path = path; }
        public bool isValid() => m_Path != null;
        public RESULT setVolume(float volume)
        {
            if (m_Path == null) return RESULT.ERR_INVALID_HANDLE;
            FMODUnity.RuntimeManager.s_VcaVolumes[m_Path] = volume;
            return RESULT.OK;
        }
        public RESULT getVolume(out float volume)
        {
            volume = 0f;
            if (m_Path == null) return RESULT.ERR_INVALID_HANDLE;
            volume = FMODUnity.RuntimeManager.s_VcaVolumes.TryGetValue(m_Path, out float v) ? v : 1f;
            return RESULT.OK;
        }
    }

    public struct EventDescription
    {
        internal string m_Path;
        internal EventDescription(string path) { m_Path = path; }
        public bool isValid() => m_Path != null;
        public RESULT loadSampleData() => m_Path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT getPath(out string path) { path = m_Path; return m_Path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    /// <summary>A handle into the stand-in's instance table; release() invalidates it.</summary>
    public struct EventInstance
    {
        internal sealed class State
        {
            public string path;
            public PLAYBACK_STATE playback = PLAYBACK_STATE.STOPPED;
            public float volume = 1f;
            public readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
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
        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            State s = Get();
            state = s?.playback ?? PLAYBACK_STATE.STOPPED;
            return s != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
        public RESULT setVolume(float volume) { State s = Get(); if (s == null) return RESULT.ERR_INVALID_HANDLE; s.volume = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume) { State s = Get(); volume = s?.volume ?? 0f; return s != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            State s = Get();
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            s.parameters[name] = value;
            return RESULT.OK;
        }
        public RESULT getDescription(out EventDescription description)
        {
            State s = Get();
            description = new EventDescription(s?.path);
            return s != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        // Data written for the stand-in names events by path; a reference with a path is not null.
        public bool IsNull => Guid.IsNull && string.IsNullOrEmpty(Path);
        public override string ToString() => string.Format("{0} {1}", Guid, Path);

        /// <summary>A reference to <paramref name="path"/> with its (stand-in, path-derived) GUID.</summary>
        public static EventReference Find(string path) => new EventReference { Path = path, Guid = RuntimeManager.PathToGUID(path) };
    }

    public class EventNotFoundException : Exception
    {
        public FMOD.GUID Guid;
        public string Path;
        public EventNotFoundException(string path) : base("[FMOD] Event not found: " + path) { Path = path; }
        public EventNotFoundException(FMOD.GUID guid) : base("[FMOD] Event not found: " + guid) { Guid = guid; }
        public EventNotFoundException(EventReference eventReference) : base("[FMOD] Event not found: " + eventReference) { Guid = eventReference.Guid; Path = eventReference.Path; }
    }

    public class BankLoadException : Exception
    {
        public string Path;
        public RESULT Result;
        public BankLoadException(string path, RESULT result) : base(string.Format("[FMOD] Could not load bank '{0}' : {1}", path, result)) { Path = path; Result = result; }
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
        public static bool IsInitialized => true;
        public static bool HaveAllBanksLoaded => true;

        public static void LoadBank(string bankName, bool loadSamples = false) { if (!string.IsNullOrEmpty(bankName)) s_Banks.Add(bankName); }
        public static void LoadBank(TextAsset asset, bool loadSamples = false) { if (asset != null) s_Banks.Add(asset.name ?? ""); }
        public static void UnloadBank(string bankName) => s_Banks.Remove(bankName);
        public static bool HasBankLoaded(string loadedBank) => s_Banks.Contains(loadedBank);
        public static void WaitForAllSampleLoading() { }
        public static bool AnySampleDataLoading() => false;

        public static FMOD.GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path)) return default;
            if (path.StartsWith("{", StringComparison.Ordinal)) return FMOD.GUID.Parse(path);
            using (MD5 md5 = MD5.Create())
            {
                var guid = new FMOD.GUID(new global::System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(path))));
                s_Paths[guid] = path;
                return guid;
            }
        }

        static string PathOf(FMOD.GUID guid) => s_Paths.TryGetValue(guid, out string p) ? p : guid.ToString();

        static string Check(string path)
        {
            if (string.IsNullOrEmpty(path) || !(path.StartsWith("event:/", StringComparison.Ordinal) || path.StartsWith("{", StringComparison.Ordinal)))
                throw new EventNotFoundException(path);
            return path;
        }

        static string PathOf(EventReference reference)
        {
            if (!string.IsNullOrEmpty(reference.Path)) { if (!reference.Guid.IsNull) s_Paths[reference.Guid] = reference.Path; return reference.Path; }
            if (reference.Guid.IsNull) throw new EventNotFoundException(reference);
            return PathOf(reference.Guid);
        }

        public static EventDescription GetEventDescription(string path) => new EventDescription(Check(path));
        public static EventDescription GetEventDescription(FMOD.GUID guid) => new EventDescription(guid.IsNull ? throw new EventNotFoundException(guid) : PathOf(guid));
        public static EventDescription GetEventDescription(EventReference eventReference) => new EventDescription(PathOf(eventReference));

        public static EventInstance CreateInstance(string path) => EventInstance.Create(Check(path));
        public static EventInstance CreateInstance(FMOD.GUID guid) => EventInstance.Create(guid.IsNull ? throw new EventNotFoundException(guid) : PathOf(guid));
        public static EventInstance CreateInstance(EventReference eventReference) => EventInstance.Create(PathOf(eventReference));

        public static void PlayOneShot(string path, Vector3 position = new Vector3()) => Debug.Log("[fmod] " + Check(path));
        public static void PlayOneShot(FMOD.GUID guid, Vector3 position = new Vector3()) => Debug.Log("[fmod] " + (guid.IsNull ? throw new EventNotFoundException(guid) : PathOf(guid)));
        public static void PlayOneShot(EventReference eventReference, Vector3 position = new Vector3()) => Debug.Log("[fmod] " + PathOf(eventReference));

        public static VCA GetVCA(string path)
        {
            if (StudioSystem.getVCA(path, out VCA vca) != RESULT.OK) throw new Exception("[FMOD] VCA not found: " + path);
            return vca;
        }
    }
}
