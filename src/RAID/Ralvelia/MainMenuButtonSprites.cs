/*
 * A ScriptableObject asset holding sprite sets for five main-menu buttons, each with sprites for
 * the normal, active, pushed and disabled states. LoadDefault fetches the asset from a Resources
 * path and returns null if none is there.
 */
using System;
using UnityEngine;

namespace RAID.Ralvelia
{
    [CreateAssetMenu(fileName = "MainMenuButtonSprites", menuName = "RAID/Ralvelia/Main Menu Button Sprites")]
    public sealed class MainMenuButtonSprites : ScriptableObject
    {
        private const string ResourcePath = "UI/MainMenu/ButtonSprites";

        [SerializeField] private MainMenuButtonSpriteSet _newGame;
        [SerializeField] private MainMenuButtonSpriteSet _load;
        [SerializeField] private MainMenuButtonSpriteSet _settings;
        [SerializeField] private MainMenuButtonSpriteSet _authors;
        [SerializeField] private MainMenuButtonSpriteSet _logOut;

        public MainMenuButtonSpriteSet NewGame { get => _newGame; set => _newGame = value; }
        public MainMenuButtonSpriteSet Load { get => _load; set => _load = value; }
        public MainMenuButtonSpriteSet Settings { get => _settings; set => _settings = value; }
        public MainMenuButtonSpriteSet Authors { get => _authors; set => _authors = value; }
        public MainMenuButtonSpriteSet LogOut { get => _logOut; set => _logOut = value; }

        public static MainMenuButtonSprites LoadDefault()
        {
            return Resources.Load<MainMenuButtonSprites>(ResourcePath);
        }
    }

    [Serializable]
    public struct MainMenuButtonSpriteSet
    {
        /// <summary>
        /// Any of these may be unassigned; callers can use HasNormal to tell whether the set has a
        /// usable base sprite.
        /// </summary>
        public Sprite Normal;
        public Sprite Active;
        public Sprite Push;
        public Sprite Disabled;

        public bool HasNormal => Normal != null;
    }
}
