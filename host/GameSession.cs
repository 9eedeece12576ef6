// The host's side of the engine: registers the scenes and prefabs, boots the game and carries out
// the user's commands (click, key, type, point, mouse buttons, wait, show, scene).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameHost
{
    public sealed class GameSession
    {
        public const float Step = 1f / 30f;

        public bool QuitRequested => EngineLoop.QuitRequested;

        /// <summary>Boots the game: RuntimeInitializeOnLoadMethods, scene "MainMenu", one frame.</summary>
        public static GameSession Start()
        {
            EngineLoop.Reset();
            SceneCatalog.RegisterAll();
            // The game's own assembly is located through MainMenuController and handed to Boot
            // together with the main menu scene from the freshly registered catalog.
            EngineLoop.Boot(typeof(RAID.Ralvelia.MainMenuController).Assembly, SceneCatalog.MainMenu);
            var session = new GameSession();
            // One Step runs before the session is returned, so the first command meets a scene
            // that has already had a frame.
            session.Wait(Step);
            return session;
        }

        /// <summary>
        /// Every command that feeds input ends in at least one Wait(Step), so the game processes
        /// the input on a frame before the next command runs.
        /// </summary>
        public void Wait(float seconds) => EngineLoop.Run(seconds, Step);

        public string ActiveScene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// The line is split at the first run of spaces: "type Name hello world" gives command
        /// "type" and arg "Name hello world". The command is matched case-insensitively. Numbers
        /// are parsed with the invariant culture, so "0.5" reads the same in any locale. A line
        /// must hold a non-space character, because parts[0] is read unchecked; Program skips blank
        /// lines.
        /// </summary>
        public void Execute(string line, TextWriter output)
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0].ToLowerInvariant();
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (command)
            {
                case "wait":
                    Wait(float.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "click":
                    // The two reports separate failures: the first means no active, interactable
                    // control matched; the second means one matched but UiInput.Click returned
                    // false.
                    if (FindButton(arg) == null) output.WriteLine("no active button " + arg);
                    else if (!Click(arg)) output.WriteLine("the click did not reach " + arg);
                    break;
                case "key":
                    Key(arg);
                    break;
                case "hold":
                {
                    // "Space 1.5" holds Space for 1.5 seconds; the time must follow the key after
                    // one space.
                    string[] p = arg.Split(' ', 2);
                    Hold(p[0], float.Parse(p[1], CultureInfo.InvariantCulture));
                    break;
                }
                case "scroll":
                    InputDriver.Scroll(float.Parse(arg, CultureInfo.InvariantCulture));
                    Wait(Step);
                    break;
                case "type":
                {
                    // Only the field name is cut off, so the text keeps its spaces; "type Field"
                    // with no text sets the field to "".
                    string[] p = arg.Split(' ', 2);
                    if (!Type(p[0], p.Length > 1 ? p[1] : "")) output.WriteLine("no input field " + p[0]);
                    break;
                }
                case "point":
                    if (!Point(arg)) output.WriteLine("no object " + arg);
                    break;
                case "lmb":
                    MouseButton(0);
                    break;
                case "rmb":
                    MouseButton(1);
                    break;
                case "show":
                    output.Write(Show());
                    break;
                case "scene":
                    output.WriteLine(ActiveScene);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    output.WriteLine("unknown command " + command);
                    break;
            }
        }

        // ------------------------------------------------------------------ helpers for commands and tests
        static string PathOf(Transform t)
        {
            // Inserting each parent at the front yields a root-first path such as
            // "HUD/BuildCatalog/Btn_CloseBuild".
            var names = new List<string>();
            for (; t != null; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        /// <summary>
        /// A bare name or any trailing part of the path matches, e.g.
        /// "BuildCatalog/Btn_CloseBuild". The leading "/" keeps "Btn" from matching an object named
        /// "MyBtn".
        /// </summary>
        static bool Matches(Transform t, string name) => t.name == name || PathOf(t).EndsWith("/" + name, StringComparison.Ordinal);

        /// <summary>
        /// Depth-first, parent before children, roots in EngineLoop's order; Show prints in this
        /// order and FindButton's "#N" counts in it.
        /// </summary>
        static IEnumerable<Transform> Hierarchy()
        {
            foreach (GameObject root in EngineLoop.RootObjects())
                foreach (Transform t in Walk(root.transform)) yield return t;
        }

        static IEnumerable<Transform> Walk(Transform t)
        {
            // An inactive object ends the walk for its whole subtree, so children of a
            // switched-off parent are never yielded.
            if (!t.gameObject.activeSelf) yield break;
            yield return t;
            for (int i = 0; i < t.childCount; i++)
                foreach (Transform c in Walk(t.GetChild(i))) yield return c;
        }

        /// <summary>What a person sees: hidden canvases and transparent groups hide their texts.</summary>
        static bool Visible(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                var group = p.GetComponent<CanvasGroup>();
                // Any ancestor group at alpha 0.01 or below hides the text, even if nearer groups
                // are opaque.
                if (group != null && group.alpha <= 0.01f) return false;
            }
            return OnEnabledCanvas(t);
        }

        /// <summary>A disabled canvas draws nothing and takes no pointer.</summary>
        static bool OnEnabledCanvas(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                var canvas = p.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return false;
            }
            return true;
        }

        /// <summary>
        /// The active, interactable control that a pointer click works on (a button, a dropdown) whose name or path
        /// ends with NAME: the last match, or with "NAME #N" the N-th, counted from 1 in the order show prints.
        /// </summary>
        public Selectable FindButton(string name)
        {
            // "Btn_Buy #2" gives n = 2 and name "Btn_Buy". Because hash must be above 0, a name
            // that starts with " #" is not split. If the tail is not an integer, TryParse leaves n
            // at 0 and the whole string stays the name, so the last match is used.
            int n = 0, hash = name.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(name.Substring(hash + 2), out n)) name = name.Substring(0, hash);
            // Objects without a Selectable yield null, which fails the IPointerClickHandler test
            // and drops out.
            var matches = Hierarchy().Where(t => Matches(t, name)).Select(t => t.GetComponent<Selectable>())
                .Where(s => s is IPointerClickHandler && s.isActiveAndEnabled && s.interactable && OnEnabledCanvas(s.transform)).ToList();
            // If N is larger than the number of matches, ElementAtOrDefault returns null, which
            // Execute reports as no active button.
            return n > 0 ? matches.ElementAtOrDefault(n - 1) : matches.LastOrDefault();
        }

        public bool Click(string name)
        {
            Selectable button = FindButton(name);
            if (button == null) return false;
            // The frame runs even when the click is refused, so the result reflects the state
            // after one Step.
            bool taken = UiInput.Click(button.gameObject);
            Wait(Step);
            return taken;
        }

        public void Key(string name)
        {
            // Key names are parsed ignoring case ("space" works); an unknown name makes Enum.Parse
            // throw out of Execute.
            InputDriver.Press((Key)Enum.Parse(typeof(Key), name, true));
            Wait(Step);
        }

        /// <summary>Holds a key down for <paramref name="seconds"/>, then lets it go.</summary>
        public void Hold(string name, float seconds)
        {
            // Down, then the held time, then up, then one more Step so the release is seen on its
            // own frame.
            var key = (Key)Enum.Parse(typeof(Key), name, true);
            InputDriver.Hold(key, true);
            Wait(seconds);
            InputDriver.Hold(key, false);
            Wait(Step);
        }

        public void MouseButton(int button)
        {
            // 0 is the left button and 1 the right, as Execute maps lmb and rmb.
            InputDriver.PressMouse(button);
            // A whole click: the press frame and the release frame (the strategy camera opens the item menu on release).
            Wait(2 * Step);
        }

        public bool Type(string name, string text)
        {
            // Matches without an InputField are passed over; the first one in hierarchy order that
            // has one takes the text.
            foreach (Transform t in Hierarchy().Where(t => Matches(t, name)))
            {
                var field = t.GetComponent<InputField>();
                // onEndEdit is invoked by hand because assigning text does not raise it, and
                // listeners that commit the value hang on it.
                if (field != null) { field.text = text; field.onEndEdit?.Invoke(text); Wait(Step); return true; }
            }
            return false;
        }

        /// <summary>Moves the pointer over a UI element or a world object, or over floor cell X Y of a room ("Hall 2 1").</summary>
        public bool Point(string name)
        {
            // The cell form needs exactly three parts with integers last: "Hall 2 1" gives room
            // "Hall", x = 2, y = 1. Any other string, spaces included, is taken whole as a name.
            string[] cell = name.Split(' ');
            int x = 0, y = 0;
            bool isCell = cell.Length == 3 && int.TryParse(cell[1], out x) && int.TryParse(cell[2], out y);
            // Unlike FindButton, the first match in hierarchy order is used.
            Transform target = Hierarchy().FirstOrDefault(t => Matches(t, isCell ? cell[0] : name));
            // UI elements are hovered through UiInput rather than by moving the mouse; a null
            // target is not a RectTransform and falls through.
            if (target is RectTransform)
            {
                UiInput.Hover(target.gameObject);
                Wait(Step);
                return true;
            }
            Camera cam = Camera.main;
            if (target == null || cam == null) return false;
            var collider = target.GetComponentInChildren<Collider>();
            var grid = target.GetComponent<Landenia.RoomGrid>();
            // Cell coordinates are used only when the target carries a RoomGrid. Otherwise the aim
            // is the centre of the first collider in the target or its children, and failing that
            // the transform's own position.
            Vector3 world = isCell && grid != null
                ? grid.GetCellCenterWorld(new Vector2Int(x, y))
                : collider != null ? collider.bounds.center : target.position;
            Vector3 screen = cam.WorldToScreenPoint(world);
            var strategyCamera = UnityEngine.Object.FindFirstObjectByType<RAID.Ralvelia.StrategyCameraController>();
            const float edge = 25f; // StrategyCameraController._edgeSizePixels: the camera scrolls under a pointer this close to a side
            // A z of 0 or less puts the point behind the camera. On a 1920×1080 screen, x ≤ 25 or
            // ≥ 1895, or y ≤ 25 or ≥ 1055, counts as the edge band.
            if (strategyCamera != null && (screen.z <= 0f || screen.x <= edge || screen.y <= edge || screen.x >= Screen.width - edge || screen.y >= Screen.height - edge))
            {
                // Off screen or in the edge-scroll band: the user pans the camera over to it first.
                strategyCamera.FocusKeepingView(world, 0.3f, () => strategyCamera.SetInputLocked(false));
                // The half second covers the 0.3-second focus, after which the point is projected
                // again from the moved camera.
                Wait(0.5f);
                screen = cam.WorldToScreenPoint(world);
            }
            // UiInput.PointerOver is cleared before the mouse is moved onto the world point.
            UiInput.PointerOver = null;
            InputDriver.SetMousePosition(new Vector2(screen.x, screen.y));
            Wait(Step);
            return true;
        }

        public string Show()
        {
            var sb = new StringBuilder();
            foreach (Transform t in Hierarchy())
            {
                string text = null;
                var legacy = t.GetComponent<Text>();
                // When a transform has both kinds of text, the TMP text is read second and wins.
                if (legacy != null && legacy.enabled) text = legacy.text;
                var tmp = t.GetComponent<TMP_Text>();
                if (tmp != null && tmp.enabled) text = tmp.text;
                if (string.IsNullOrWhiteSpace(text) || !Visible(t)) continue;
                // Each entry prints as "name: text" on one line, with line breaks inside the text
                // shown as " / ".
                sb.Append(t.name).Append(": ").AppendLine(text.Replace("\n", " / "));
            }
            return sb.ToString();
        }
    }
}
