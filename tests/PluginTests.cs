/*
 * Tests for the AfkEyes plug-in, run against the stubs. Each test first resets the static state
 * the stubs share: live objects, Photon callback targets, raised events and input. It then
 * rebuilds the two-player level, deletes the config file and sends console output to a buffer
 * before loading the plug-in. Assertions read the local avatar's expression override, the raised
 * events, counted log lines and the TextMeshPro label. Because this state is static, parallel test
 * runs are turned off for the whole assembly.
 */
using System.IO;
using System.Linq;
using AfkEyes;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the host: it loads Plugin on a GameObject, as BepInEx does, in a two-player level
// with enemies, then runs frames at 10 per second.
public class PluginTests
{
    /// <summary>
    /// Collects console output; Lines counts the lines that contain a text, so tests can check that
    /// a message appeared exactly once.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly PlayerAvatar local;

    public PluginTests()
    {
        // These statics outlive each test instance, so without clearing them, objects, callback
        // targets and events from an earlier test would leak in.
        Engine.Objects.Clear();
        PhotonNetwork.CallbackTargets.Clear();
        PhotonNetwork.Raised.Clear();
        Input.anyKey = false;
        Input.mousePosition = default;
        Input.mouseScrollDelta = default;
        local = TwoPlayerLevel.SetUp();
        Directory.CreateDirectory("BepInEx/config");
        // With no file left over, Bind writes the defaults, unless Load first writes settings for
        // the test.
        File.Delete("BepInEx/config/yo.AfkEyes.cfg");
        System.Console.SetOut(log);
    }

    private void Load(string config = null)
    {
        // Written before the component is added, because the ConfigFile created in the plug-in's
        // constructor reads the file only then; the keys go under the [AfkEyes] section.
        if (config != null) File.WriteAllText("BepInEx/config/yo.AfkEyes.cfg", "[AfkEyes]\n" + config);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    private void Frames(float seconds)
    {
        for (int i = 0; i < System.Math.Round(seconds * 10); i++)
        {
            // Cleared each frame, so Overridden is null unless the plug-in set an override again
            // during the last frame.
            local.playerExpression.overrideExpression = null;
            Engine.RunFrame(0.1f);
        }
    }

    private string Overridden => local.playerExpression.overrideExpression?.expressionName;

    /// <summary>
    /// Each event's content is joined into a string. After AFK entry it reads "1,1", the local
    /// actor 1 and state 1; after leaving it reads "1,0".
    /// </summary>
    private string[] Sent => PhotonNetwork.Raised.Select(e => string.Join(",", (int[])e.Content)).ToArray();

    private int Lines(string text) => log.ToString().Split('\n').Count(l => l.Contains(text));

    private static void Receive(params int[] data) => PhotonNetwork.Receive(new EventData { Code = 76, CustomData = data });

    /// <summary>
    /// SingleOrDefault throws if two labels exist, so every use also checks that there is at most
    /// one.
    /// </summary>
    private static TextMeshPro Label => Object.FindObjectsOfType<TextMeshPro>().SingleOrDefault();

    [Fact]
    public void LoadBindsTheSettingsAndMakesOneHiddenHost()
    {
        Load();

        Assert.Contains("[Info   :AfkEyes] AfkEyes v0.1.0 loaded | Enabled=True", log.ToString());
        Assert.Contains("AfkSeconds = 60", File.ReadAllText("BepInEx/config/yo.AfkEyes.cfg"));
        GameObject host = Object.FindObjectsOfType<AfkEyesBehavior>().Single().gameObject;
        Assert.Equal(("AfkEyes", HideFlags.HideAndDontSave), (host.name, host.hideFlags));
        Assert.Same(host, Object.FindObjectsOfType<AfkEyesNetworking>().Single().gameObject);
    }

    [Fact]
    public void SettingsAreBroughtIntoRangeAndAConfiguredIndexWinsOverTheName()
    {
        // The 5-second setting is raised to 10, as the log line shows. Index 1 (Angry) is used
        // instead of the detected name at index 2, and no detection line is logged. At 9.9 s there
        // is still no override; at 10.0 s the override starts.
        Load("AfkSeconds = 5\nClosedEyesIndex = 1\n");

        Frames(9.9f);
        Assert.Null(Overridden);
        Frames(0.1f);
        Assert.Equal(1, Lines("AFK 10s, ojos cerrados (gesto 1)"));
        Assert.Equal("Angry", Overridden);
        Assert.Equal(0, Lines("gesto ojos cerrados ="));
    }

    [Fact]
    public void DisabledDoesNothing()
    {
        // Even after 100 s, nothing is overridden, sent or logged.
        Load("Enabled = false\n");

        Frames(100);

        Assert.Null(Overridden);
        Assert.Empty(PhotonNetwork.Raised);
        Assert.Equal(0, Lines("AFK 60s"));
    }

    [Fact]
    public void IdleTimeClosesTheEyesUntilAnyInput()
    {
        Load();

        // In the list Neutral, Angry, Eyes Closed, Happy, the name detection picks index 2. The
        // eyes stay open at 59.9 s and close at 60.0 s.
        Frames(59.9f);
        Assert.Null(Overridden);
        Frames(0.1f);
        Assert.Equal(1, Lines("gesto ojos cerrados = 2 (Eyes Closed)"));
        // After 5 more seconds the AFK message still appears just once, and the override is held
        // at amount 100.
        Frames(5);
        Assert.Equal(1, Lines("AfkEyes: AFK 60s, ojos cerrados (gesto 2)"));
        Assert.Equal("Eyes Closed", Overridden);
        Assert.Equal(100f, local.playerExpression.overrideAmount);

        Input.anyKey = true;
        Frames(0.1f);
        Assert.Null(Overridden);
    }

    [Fact]
    public void EnteringAndLeavingAfkIsSentToTheOthers()
    {
        Load();

        // AFK entry sends "1,1". Every event uses code 76, goes reliably to the others, and the
        // scroll counts as input that sends "1,0".
        Frames(60);
        Assert.Equal("1,1", Sent.Last());
        Assert.All(PhotonNetwork.Raised, e =>
            Assert.Equal((76, ReceiverGroup.Others, true), (e.Code, e.Options.Receivers, e.SendOptions.Reliability)));

        Input.mouseScrollDelta = new Vector2(0, 1);
        Frames(0.1f);
        Assert.Equal("1,0", Sent.Last());
    }

    [Fact]
    public void ARemotePlayersEventShowsALabelOverItsAvatarUntilCleared()
    {
        Load();
        Frames(0.1f);

        Receive(2, 1);
        Frames(0.5f);
        // The label sits 2.2 above Remote at (3, 0, 4), giving (3, 2.2, 4). It is rotated to look
        // along the direction from the camera to the label.
        Assert.Equal(("AFK", new Vector3(3, 2.2f, 4)), (Label.text, Label.transform.position));
        Assert.Equal(Quaternion.LookRotation(Label.transform.position - Camera.main.transform.position), Label.transform.rotation);
        Assert.Equal(new Color(1f, 0.85f, 0.2f), Label.color);

        Receive(2, 0);
        Frames(0.3f);
        Assert.Null(Label);

        Receive(2, 1);
        Frames(0.3f);
        // Destroying Remote's avatar removes its label after the next frame.
        Object.Destroy(Object.FindObjectsOfType<PlayerAvatar>().Single(a => a != local).gameObject);
        Frames(0.1f);
        Assert.Null(Label);
    }

    [Theory]
    [InlineData("key")]
    [InlineData("mouse")]
    [InlineData("scroll")]
    [InlineData("menu")]
    [InlineData("dead")]
    [InlineData("level")]
    public void InputAMenuDeathOrLeavingTheLevelRestartTheIdleTimer(string interruption)
    {
        // The interrupting frame ends at t≈30.1. After 59.8 more seconds only 59.8 idle seconds
        // have passed since the restart, so the eyes stay open; 0.3 more seconds pass 60 and close
        // them. mousePosition is not reset afterwards, so a mouse position that does not change
        // does not count as input.
        Load();
        Frames(30);

        if (interruption == "key") Input.anyKey = true;
        if (interruption == "mouse") Input.mousePosition = new Vector3(5, 0, 0);
        if (interruption == "scroll") Input.mouseScrollDelta = new Vector2(0, 1);
        if (interruption == "menu") MenuManager.instance.currentMenuPage = new object();
        if (interruption == "dead") local.deadSet = true;
        if (interruption == "level") LevelGenerator.Instance.Generated = false;
        Frames(0.1f);
        Input.anyKey = false;
        Input.mouseScrollDelta = default;
        MenuManager.instance.currentMenuPage = null;
        local.deadSet = false;
        LevelGenerator.Instance.Generated = true;

        Frames(59.8f);
        Assert.Null(Overridden);
        Frames(0.3f);
        Assert.Equal("Eyes Closed", Overridden);
    }

    [Fact]
    public void NoMatchingNameLogsTheListOnceAndClosesNothing()
    {
        // With "Eyes Closed" removed, no name matches. The list is logged once, and without an
        // index nothing is overridden or sent.
        local.playerExpression.expressions.RemoveAt(2);
        Load();

        Frames(70);

        Assert.Equal(1, Lines("no se encontro gesto de ojos cerrados en [0:Neutral, 1:Angry, 2:Happy], fijar ClosedEyesIndex manual"));
        Assert.Null(Overridden);
        Assert.Empty(PhotonNetwork.Raised);
    }

    [Fact]
    public void EnteringWaitsWhileTheExpressionAlreadyPlays()
    {
        // While that expression already plays, AFK entry waits; on the first frame after it stops,
        // the eyes close.
        local.playerExpression.expressions[2].isExpressing = true;
        Load();

        Frames(70);
        Assert.Null(Overridden);
        Assert.Empty(PhotonNetwork.Raised);

        local.playerExpression.expressions[2].isExpressing = false;
        Frames(0.1f);
        Assert.Equal("Eyes Closed", Overridden);
    }

    [Fact]
    public void AnOverrideThatThrowsIsLoggedOnce()
    {
        // Index 9 is out of the four-entry list, so the override throws. The plug-in logs this
        // once and still logs the AFK entry once.
        Load("ClosedEyesIndex = 9\n");

        Frames(70);

        Assert.Equal(1, Lines("OverrideExpressionSet no disponible"));
        Assert.Equal(1, Lines("AFK 60s, ojos cerrados (gesto 9)"));
    }

    [Fact]
    public void AloneInARoomNothingIsSent()
    {
        // With one player in the room, neither entry nor exit is sent.
        PhotonNetwork.CurrentRoom.PlayerCount = 1;
        Load();

        Frames(70);
        Input.anyKey = true;
        Frames(0.1f);

        Assert.Empty(PhotonNetwork.Raised);
    }

    [Fact]
    public void TheAfkRefreshGoesOutAtMostEveryFiveSeconds()
    {
        Load();
        // At entry plus 4.9 s there is no resend; at plus 5.0 s exactly one more "1,1" goes out.
        Frames(60);
        int atEntry = Sent.Length;

        Frames(4.9f);
        Assert.Equal(atEntry, Sent.Length);
        Frames(0.1f);
        Assert.Equal(atEntry + 1, Sent.Length);
        Assert.Equal("1,1", Sent.Last());
    }

    [Fact]
    public void ALabelHidesAfterTwelveSecondsWithoutARefresh()
    {
        Load();
        Frames(0.1f);
        // The label still shows 12 s after the event and is gone by 12.3 s.
        Receive(2, 1);
        Frames(12);
        Assert.NotNull(Label);

        Frames(0.3f);
        Assert.Null(Label);
    }

    [Fact]
    public void TheLocalActorsOwnEventMakesNoLabel()
    {
        Load();
        Frames(0.1f);

        // Actor 1 is the local player, so its own state makes no label.
        Receive(1, 1);
        Frames(1);

        Assert.Null(Label);
    }

    [Fact]
    public void LeavingTheLevelUnregistersAndDestroysTheLabels()
    {
        Load();
        Frames(0.1f);
        Receive(2, 1);
        Frames(0.3f);
        TextMeshPro label = Label;

        // With no current level, SemiFunc.RunIsLevel returns false.
        RunManager.instance.levelCurrent = null;
        Frames(0.1f);

        // The == comparison is used because the stub, like Unity, treats a destroyed object as
        // null, while Assert.Null checks only the reference.
        Assert.True(label == null);
        Assert.Empty(PhotonNetwork.CallbackTargets);
    }
}
