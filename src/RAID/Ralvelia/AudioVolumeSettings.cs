using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Громкости шин FMOD (0..1). Как и GraphicsSettings, каждый сеттер сразу сохраняет значение
    /// и поднимает Changed, только если оно действительно изменилось.
    /// </summary>
    public static class AudioVolumeSettings
    {
        private const string KeyMaster = "ralvelia.audio.master";
        private const string KeyMusic = "ralvelia.audio.music";
        private const string KeySfx = "ralvelia.audio.sfx";
        private const string KeyUi = "ralvelia.audio.ui";
        private const string KeyVoice = "ralvelia.audio.voice";

        public static event Action Changed;

        public static float Master
        {
            get { return PlayerPrefs.GetFloat(KeyMaster, 1f); }
            set { SetVolume(KeyMaster, value); }
        }

        public static float Music
        {
            get { return PlayerPrefs.GetFloat(KeyMusic, 0.8f); }
            set { SetVolume(KeyMusic, value); }
        }

        public static float Sfx
        {
            get { return PlayerPrefs.GetFloat(KeySfx, 1f); }
            set { SetVolume(KeySfx, value); }
        }

        public static float Ui
        {
            get { return PlayerPrefs.GetFloat(KeyUi, 1f); }
            set { SetVolume(KeyUi, value); }
        }

        public static float Voice
        {
            get { return PlayerPrefs.GetFloat(KeyVoice, 1f); }
            set { SetVolume(KeyVoice, value); }
        }

        private static void SetVolume(string key, float value)
        {
            value = Mathf.Clamp01(value);
            // NaN marks an unset key, so a first write always saves.
            if (Mathf.Approximately(PlayerPrefs.GetFloat(key, float.NaN), value))
                return;

            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
