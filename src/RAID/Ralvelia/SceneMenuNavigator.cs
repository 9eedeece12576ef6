namespace RAID.Ralvelia
{
    /// <summary>
    /// Имена сцен, между которыми ходит меню.
    /// </summary>
    public static class SceneMenuNavigator
    {
        public const string MainMenuSceneName = "MainMenu";
    }
}
