// Scene "MainMenu": the menu canvas with the objects MainMenuController looks up by path.
using RAID.Ralvelia;
using UnityEngine;
using UnityEngine.UI;
using static GameHost.SceneKit;

namespace GameHost
{
    internal static class MainMenuScene
    {
        /// <summary>
        /// Builds the objects in order: camera and EventSystem first, then the canvas contents.
        /// MainMenuController is added last, at the end, because AddComponent on an active object
        /// runs its Awake at once, so everything under the canvas already exists by then.
        /// </summary>
        public static void Build()
        {
            MainCamera(new Vector3(0f, 1.6f, -6f), Vector3.zero);
            EventSystem();

            Canvas canvas = Canvas("MainMenu");
            Transform root = canvas.transform;

            RectTransform menuRoot = Stretch(Rect("MenuRoot", root));
            Rect("Title", menuRoot, typeof(Image)).sizeDelta = new Vector2(900f, 260f);
            RectTransform buttons = Rect("Buttons", menuRoot);
            Button("Btn_NewGame", buttons, "Новая игра");
            Button("Btn_Load", buttons, "Загрузить");
            Button("Btn_Settings", buttons, "Настройки");
            Button("Btn_Authors", buttons, "Авторы");
            Button("Btn_LogOut", buttons, "Выход");
            // Stacks the five buttons downward, 80 units apart: child 0 sits at y 0 and child 4 at
            // y -320. SceneKit.Button makes each button 64 tall, which leaves a 16-unit gap. The
            // loop counts only the five buttons, because each button's Text is a child of that
            // button, not of Buttons.
            for (int i = 0; i < buttons.childCount; i++)
                ((RectTransform)buttons.GetChild(i)).anchoredPosition = new Vector2(0f, -80f * i);

            // The new-game overlay is a full-screen Backdrop button with a window in front of it.
            // The backdrop is built with a null label, so it gets no Text child. The names Window,
            // Title, Buttons and Btn_Close repeat under the other parents, so only the parent path
            // tells them apart.
            RectTransform newGame = Stretch(Rect("Overlay_NewGame", root));
            Stretch(Button("Backdrop", newGame, null).GetComponent<RectTransform>());
            RectTransform window = Rect("Window", newGame, typeof(Image));
            window.sizeDelta = new Vector2(720f, 360f);
            Label("Title", window, "Новая игра", 34);
            RectTransform choice = Rect("Buttons", window);
            Button("Btn_Tutorial", choice, "Пройти обучение");
            Button("Btn_Skip", choice, "Пропустить обучение");
            Button("Btn_Close", window, "✕");

            RectTransform message = Stretch(Rect("Overlay_Message", root));
            Stretch(Button("Backdrop", message, null).GetComponent<RectTransform>());
            RectTransform messageWindow = Rect("Window", message, typeof(Image));
            Label("Body", messageWindow, "");
            Button("Btn_Close", messageWindow, "✕");

            // Each panel is a full-screen rect with its component added. AuthorsPanel's rect is
            // also created with a CanvasGroup.
            Stretch(Rect("SettingsMenuPanel", root)).gameObject.AddComponent<SettingsMenuPanel>();
            Stretch(Rect("LoadGamePanel", root)).gameObject.AddComponent<LoadGamePanel>();
            Stretch(Rect("AuthorsPanel", root, typeof(CanvasGroup))).gameObject.AddComponent<AuthorsPanel>();

            canvas.gameObject.AddComponent<MainMenuController>();
        }
    }
}
