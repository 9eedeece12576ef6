/*
 * Checks the splash and the main menu before any game starts: the splash stages and skipping them,
 * the menu buttons' positions after the intro, starting a new game, the credits, settings that
 * persist across a restart in the same data folder, and quitting.
 */
using System.IO;
using GameHost;
using RAID.Ralvelia;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class MainMenuTests : GameTestBase
    {
        [Fact]
        public void Splash_ShowsItsStages_AndAKeySkipsToTheMenu()
        {
            Boot();
            Game.Wait(0.5f);
            // After half a second the splash's presenter line is up, while the menu's new-game
            // text is not.
            Assert.Contains("П  Р  Е  Д  С  Т  А  В  Л  Я  Е  Т", Game.Show());
            Assert.DoesNotContain("Новая игра", Game.Show());

            Game.Key("Space");
            Game.Wait(3f);

            string shown = Game.Show();
            Assert.DoesNotContain("Нажмите, чтобы пропустить", shown);
            Assert.Contains("Новая игра", shown);
            Assert.NotNull(Game.FindButton("Btn_NewGame"));
        }

        [Fact]
        public void Splash_PlayedToTheEnd_LeavesButtonsAtTheirRestPositions()
        {
            Boot();
            // The button's position is read right after boot and must be the same again after 12 s
            // of splash.
            var button = (RectTransform)GameObject.Find("MainMenu/MenuRoot/Buttons/Btn_Load").transform;
            Vector2 rest = button.anchoredPosition;
            Game.Wait(12f);
            Assert.Equal(rest, button.anchoredPosition);
        }

        [Fact]
        public void NewGame_SkipTutorial_LoadsTheGameSceneBehindTheLoadingScreen()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_NewGame"));
            Assert.Contains("Пропустить обучение", Game.Show());
            Assert.True(Game.Click("Btn_Skip"));

            // The loading text shows right after the skip and is gone once the game scene is
            // active.
            Assert.Contains("Запуск игры…", Game.Show());
            Game.Wait(2f);
            Assert.Equal(SceneCatalog.Game, Game.ActiveScene);
            Assert.DoesNotContain("Запуск игры…", Game.Show());
        }

        [Fact]
        public void Authors_ShowsTheCreditsAndScrollsThem()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_Authors"));
            Game.Wait(0.5f);
            var ribbon = (RectTransform)GameObject.Find("MainMenu/AuthorsPanel/AuthorsRoot/Viewport/Ribbon").transform;
            Assert.True(ribbon.childCount > 0);
            // The ribbon's y must change over 2 s, which shows the credits scroll.
            float before = ribbon.anchoredPosition.y;
            Game.Wait(2f);
            Assert.NotEqual(before, ribbon.anchoredPosition.y);
        }

        [Fact]
        public void Settings_AppliedChangeSurvivesARestart_CancelRevertsAnUnappliedOne()
        {
            BootToMenu();
            float music = AudioVolumeSettings.Music;
            Assert.True(Game.Click("Btn_Settings"));
            Assert.True(Game.Click("Row_Music/Btn_Prev"));
            Assert.True(Game.Click("Btn_Apply"));
            float applied = AudioVolumeSettings.Music;
            Assert.NotEqual(music, applied);
            // Apply writes the prefs file into the per-test folder that the base class set as the
            // data directory.
            Assert.True(File.Exists(Path.Combine(DataDir, "playerprefs.json")));

            // Resets the engine and boots again in the same DataDir, so the applied volume must be
            // read back from the file.
            EngineLoop.Reset();
            BootToMenu();
            Assert.Equal(applied, AudioVolumeSettings.Music);

            Assert.True(Game.Click("Btn_Settings"));
            // The settings show the applied value as a whole percent, for example 0.8 as 80%.
            Assert.Contains(Mathf.RoundToInt(applied * 100f) + "%", Game.Show());
            Assert.True(Game.Click("Row_Music/Btn_Prev"));
            Assert.NotEqual(applied, AudioVolumeSettings.Music);
            // Cancel restores the applied value and undoes the step that was not applied.
            Assert.True(Game.Click("Btn_Cancel"));
            Assert.Equal(applied, AudioVolumeSettings.Music);
        }

        [Fact]
        public void Quit_EndsTheProgram()
        {
            BootToMenu();
            Assert.True(Game.Click("Btn_LogOut"));
            Assert.True(Game.QuitRequested);
        }
    }
}
