using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using ST = Localization.StringTable;

public class MenuTests
{
    /// <summary>
    /// Each test starts from a new profile, so saved choices, start counts and folders from other
    /// tests never carry over.
    /// </summary>
    public MenuTests()
    {
        Play.NewProfile();
        // The licence check is pointed at a loopback port, so it never leaves the machine and no
        // answer arrives while the tests run.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        // This is the first start of the profile, which RatePanelShowsOnceOnTheSixthStart counts
        // as start 1.
        Play.Start(ST.dpf());
    }

    [Theory]
    [InlineData("LoadMainScene", "Main")]
    [InlineData("LoadSettingsScene", "Settings")]
    [InlineData("LoadLevelScene", "Level")]
    [InlineData("LoadGameScene", "Game")]
    [InlineData("RunMenu", "Menu")]
    public void SceneButtonLoadsItsScene(string button, string scene)
    {
        // The buttons are invoked by name from another scene first, so each load is seen as a
        // change of the active scene.
        Play.Start(ST.dop());
        typeof(MenuController).GetMethod(button).Invoke(Play.Find<MenuController>(), null);
        // A scene load only shows in activeScene after a frame.
        Engine.Frame();
        Assert.Equal(scene, SceneManager.activeScene);
    }

    [Fact]
    public void FolderButtonsCreateTheStorageFolders()
    {
        MenuController menu = Play.Find<MenuController>();
        menu.CreateStorageFolders();
        menu.CreatFolders();
        menu.CreateLevelFolders();
        menu.CreateAssetFolders();
        Assert.True(Directory.Exists(Application.persistentDataPath + ST.dnp()));
        Assert.True(Directory.Exists(Application.persistentDataPath + ST.dow()));
        Assert.True(Directory.Exists(Application.persistentDataPath + ST.dql()));
        Assert.True(Directory.Exists(Application.persistentDataPath + ST.drj()));
    }

    [Fact]
    public void LanguageChosenIsReadBackAfterARestartByEveryReader()
    {
        // Only the dropdown is set; the restart that follows must read the choice back from the
        // profile.
        Play.Find<LanguageController>().Langvich.value = 1;
        Play.Start(ST.dpf());
        LanguageController language = Play.Find<LanguageController>();
        Assert.Equal(1, language.Langvich.value);
        Assert.Equal(ST.dso(), language.text1.text);
        Assert.True(language.Linkedin.activeSelf);
        Assert.False(language.Telegram.activeSelf);
        Play.Find<MenuController>().HelpButton();
        Play.Find<MenuController>().telegramLoading();
        Assert.Equal(new[] { ST.doo(), ST.dpl() }, Application.openedUrls);
    }

    [Fact]
    public void LinkButtonsOpenTheRussianPagesByDefault()
    {
        Play.Find<MenuController>().HelpButton();
        Play.Find<MenuController>().Instruction();
        Play.Find<RatePanelController>().HelpButton();
        Assert.Equal(new[] { ST.don(), ST.dos(), ST.dro() }, Application.openedUrls);
    }

    [Fact]
    public void RunEditorDeletesTheSavedUiStateUnlessKept()
    {
        string state = Path.Combine(Application.persistentDataPath, ST.doq());
        File.WriteAllText(state, "{}");
        MenuController menu = Play.Find<MenuController>();
        menu.SaveOptions.isOn = true;
        // With SaveOptions on, the saved UI state is kept and the call does not leave the scene,
        // so the second call still finds the menu.
        menu.RunEdotor();
        Assert.True(File.Exists(state));
        menu.SaveOptions.isOn = false;
        menu.RunEdotor();
        // The file is checked after the frame in which the scene changes.
        Engine.Frame();
        Assert.False(File.Exists(state));
        Assert.Equal(ST.dor(), SceneManager.activeScene);
    }

    [Fact]
    public void WelcomeScreenDontShowAgainHoldsAfterARestart()
    {
        WelcomeScreen welcome = Play.Find<WelcomeScreen>();
        Assert.True(welcome.welcomePanel.activeSelf);
        welcome.ShowEnglishIntro();
        Assert.True(welcome.EngText.activeSelf);
        Assert.False(welcome.RusText.activeSelf);
        welcome.DontShowAgain();
        Play.Start(ST.dpf());
        Assert.False(Play.Find<WelcomeScreen>().welcomePanel.activeSelf);
    }

    [Fact]
    public void RatePanelShowsOnceOnTheSixthStart()
    {
        // The constructor was start 1, so this loop covers starts 2 to 5, and none of them may
        // show the panel.
        for (int start = 2; start <= 5; start++)
        {
            Play.Start(ST.dpf());
            Assert.False(Play.Find<RatePanelController>().RatePanel.activeSelf);
        }
        Play.Start(ST.dpf());
        Assert.True(Play.Find<RatePanelController>().RatePanel.activeSelf);
        Play.Find<RatePanelController>().RateNowButton();
        // Single: the rate button opens exactly one page.
        Assert.Equal(ST.drq(), Application.openedUrls.Single());
        // After the user has rated, later starts no longer show the panel.
        Play.Start(ST.dpf());
        Assert.False(Play.Find<RatePanelController>().RatePanel.activeSelf);
    }

    [Fact]
    public void CubesMoveTowardsTheirRingAndTheCameraOrbits()
    {
        CubeRingAnimator ring = Play.Find<CubeRingAnimator>();
        // The ring's transform has one child besides its cubeCount cubes.
        Assert.Equal(ring.cubeCount, ring.transform.childCount - 1);
        Vector3 before = ring.transform.GetChild(2).position;
        CameraOrbit orbit = Play.Find<CameraOrbit>();
        Vector3 camera = orbit.transform.position;
        Engine.Frames(30);
        Assert.NotEqual(before.x, ring.transform.GetChild(2).position.x);
        Assert.NotEqual(camera.x, orbit.transform.position.x);
        // The orbit keeps its distance to the target to within 3 decimals while it moves.
        Assert.Equal(orbit.distance, (orbit.transform.position - orbit.target.position).magnitude, 3);
    }

    [Fact]
    public void ImageButtonLoadsAndShowsTheImage()
    {
        ImageLoader loader = Play.Find<ImageLoader>();
        loader.LoadThirdImage();
        Assert.True(Engine.FramesUntil(() => loader.rawImage.texture));
        Assert.Equal(16, loader.rawImage.texture.width);
    }

    [Fact]
    public void TelemetryWithNoEndpointSendsNothing()
    {
        Play.Find<QuaveZoUserLogger>().SendLog();
        Assert.Contains("Warning: [QuaveZoUserLogger] endpoint is empty.", Play.Log);
    }
}
