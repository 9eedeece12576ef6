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
        private const float VolumeStep = 0.1f;

        /// <summary>A bus as the settings panels list it: its row name, caption and value.</summary>
        internal readonly struct Bus
        {
            public readonly string RowName;
            public readonly string Label;
            public readonly Func<float> Get;
            public readonly Action<float> Set;

            public Bus(string rowName, string label, Func<float> get, Action<float> set)
            {
                RowName = rowName;
                Label = label;
                Get = get;
                Set = set;
            }
        }

        /// <summary>The buses in the order both settings panels show them.</summary>
        internal static readonly Bus[] Buses =
        {
            new Bus("Row_Master", "Общая громкость", () => Master, v => Master = v),
            new Bus("Row_Music", "Музыка", () => Music, v => Music = v),
            new Bus("Row_Sfx", "Эффекты", () => Sfx, v => Sfx = v),
            new Bus("Row_Ui", "Интерфейс", () => Ui, v => Ui = v),
            new Bus("Row_Voice", "Голоса", () => Voice, v => Voice = v),
        };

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

        /// <summary>
        /// <paramref name="volume"/> moved by <paramref name="steps"/> steps of 10% and rounded to
        /// the 10% grid, so float drift never leaves a volume such as 0.70000005.
        /// </summary>
        internal static float Step(float volume, int steps)
        {
            return Mathf.Clamp01(Mathf.Round((volume + steps * VolumeStep) * 10f) / 10f);
        }

        internal static string PercentLabel(float volume)
        {
            return Mathf.RoundToInt(volume * 100f) + "%";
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
