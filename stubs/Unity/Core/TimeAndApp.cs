// Stand-in for UnityEngine.Time, Debug and Application.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// This only moves when Advance is called, unlike Unity, where it reads the real clock
        /// since startup whatever the frame timing.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
        }
        internal static void EndFrame() => frameCount++;
        internal static void Reset() { timeScale = 1f; deltaTime = unscaledDeltaTime = time = unscaledTime = 0f; frameCount = 0; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string line = type switch { LogType.Warning => "[warning] ", LogType.Error => "[error] ", LogType.Exception => "[exception] ", _ => "" } + text;
            Console.WriteLine(line);
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the line in the Scene view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Landenia");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => EngineLoop.HasScene(levelName);

        public static void Quit()
        {
            quitting?.Invoke();
            PlayerPrefs.Save();
            EngineLoop.QuitRequested = true;
        }

        /// <summary>
        /// The stack trace passed to subscribers is always empty here, unlike Unity, which passes
        /// the stack trace of the logged message.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }
}

namespace UnityEngine
{
    /// <summary>Thrown when a destroyed Object is used.</summary>
    public class MissingReferenceException : System.Exception { }
}
