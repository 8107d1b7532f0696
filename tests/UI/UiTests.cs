/*
 * Exercises the multiplayer UI inside a running Program: the room browser reached from the main
 * menu, the chat input box, the join-request dialog, the host settings widget and the custom-skin
 * list. The constructor starts Program with a fresh temporary storage folder and adds content
 * folders so screens and dialogs can load their resources. Most tests drive the UI as a user
 * would, through Program.Execute commands followed by Program.RunFrame, and then read widget text
 * or the open dialogs. The chat tests instead set keyboard text and the box's last key or
 * character and call Update directly.
 */
using Engine.Input;
using Game;
using LanriZo.Modules;
using LanriZo.Session;
using LanriZo.UI;
using SuAPI;
using Xunit;

namespace Tests.UI;

/// <summary>The UI of part 002 in the stand-in host (screens, dialogs and input are process-wide, hence the "Host" collection).</summary>
[Collection("Host")]
public sealed class UiTests
{
    /// <summary>
    /// Records each room-port call as a string in call order so a test can check the sequence the
    /// browser produced; joining and cancelling also flip InRoom.
    /// </summary>
    private sealed class FakeRooms : IRoomBrowsePort
    {
        public readonly List<string> Calls = new();
        public readonly List<RoomEntry> List = new();
        public bool InRoom;
        public IReadOnlyList<RoomEntry> Rooms => List;
        public bool IsHostingRoom => false;
        public bool IsClientInRoom => InRoom;
        public string RoomSummary => "";
        public string JoinStageText => "Connecting";
        public string JoinStatusText => "Connecting to the host…";
        public void CancelJoin() { Calls.Add("cancel"); InRoom = false; }
        public bool CreateRoom(string worldName, string gameMode, out string reason) { reason = "no"; return false; }
        public void CloseRoom() { }
        public bool TryBeginJoin(RoomEntry entry, out string reason) { reason = null!; Calls.Add("join " + entry.Key); InRoom = true; return true; }
        public void LeaveRoom() => Calls.Add("leave");
        public bool ConsumePreserveJoinOnNextPlayEnter() => false;
        public void SetListVisible(bool visible) => Calls.Add("list " + visible);
    }

    public UiTests()
    {
        // Each test class instance gets its own temporary folder named by a GUID, so files written
        // in one test's storage are not seen by another.
        Program.Start(Array.Empty<string>(), Path.Combine(Path.GetTempPath(), "ui-tests-" + Guid.NewGuid().ToString("N")), "tester");
        // The mod's content ships beside it; from a source tree it is 002_LanriZo/Content.
        ContentManager.AddFolder(Path.Combine(AppContext.BaseDirectory, "Content"));
        // Walks every parent of the build output directory and adds a content folder path at each
        // level, so the content is found wherever the source tree sits above the output.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            ContentManager.AddFolder(Path.Combine(dir.FullName, "002_LanriZo", "Content"));
    }

    private static Widget ChatBox(MultiplayerChatDialog dialog)
    {
        Widget box = dialog.Children.Find<Widget>("LanriZoChatInput");
        // Gives the box an input object if it has none, so tests can set LastKey and LastChar
        // before each Update.
        box.Input ??= new WidgetInput();
        return box;
    }

    [Fact]
    public void MultiplayerButton_OpensTheRoomBrowser_WhichJoinsTheClickedRoomAndCancels()
    {
        var rooms = new FakeRooms();
        rooms.List.Add(new RoomEntry { Key = "lan:127.0.0.1:51459", Name = "Ann", WorldName = "World", PlayerCount = 1, MaxPlayers = 4, Online = true });
        // The room browser is registered under the name Play with the fake port, so clicking the
        // main menu button leads to it.
        ScreensManager.AddScreen("Play", new RoomBrowserScreen(rooms));
        using UpdateExtensionToken token = ((ModEventBus)Program.ModManager.ModEventBus)
            .RegisterScreenExtension<MainMenuScreen>("ui-test", host => new MultiplayerMainMenuExtension(host), EventPriority.Normal);
        // The first frame lets the registered extension add its button to the main menu.
        Program.RunFrame();

        Program.Execute("click LanriZo.MainMenu");
        Program.RunFrame();
        Assert.IsType<RoomBrowserScreen>(ScreensManager.CurrentScreen);
        // One more frame lets the browser build its room buttons before one is read.
        Program.RunFrame();
        // The label joins the room name, the world name and the player count over the maximum, in
        // that order.
        Assert.Equal("Ann - World - 1/4", ScreensManager.CurrentScreen.Children.Find<ButtonWidget>("LanriZo.Room.1").Text);

        Program.Execute("click LanriZo.Room.1");
        Program.RunFrame();
        var busy = Assert.IsType<SuJoinBusyDialog>(Assert.Single(DialogsManager.Dialogs));
        Assert.Equal("Connecting to the host…", busy.SmallMessage);

        Program.Execute("click SuJoinBusyDialog.Cancel");
        Program.RunFrame();
        Assert.Empty(DialogsManager.Dialogs);
        // Entering the browser leaves any room and shows the list; the click then joins by the
        // room's key, and Cancel cancels the join.
        Assert.Equal(new[] { "leave", "list True", "join lan:127.0.0.1:51459", "cancel" }, rooms.Calls);
    }

    [Fact]
    public void ChatBox_EditsWholeSurrogatePairs()
    {
        var dialog = new MultiplayerChatDialog(new ChatModule());
        Widget box = ChatBox(dialog);
        // The emoji between b and c takes two UTF-16 code units.
        Keyboard.EnterText("ab\U0001F600c");
        box.Update();
        // LeftArrow moves the caret back over c; the BackSpace that follows removes the pair
        // before it as one character, not half of it.
        box.Input.LastKey = Key.LeftArrow;
        box.Update();
        box.Input.LastKey = Key.BackSpace;
        box.Update();
        Assert.Equal("abc", dialog.InputText);

        // Home then Delete removes the first character, leaving bc.
        box.Input.LastKey = Key.Home;
        box.Update();
        box.Input.LastKey = Key.Delete;
        box.Update();
        Assert.Equal("bc", dialog.InputText);
    }

    [Fact]
    public void ChatBox_BackSpaceAndEnter_WorkWhenTheyAlsoArriveAsTypedCharacters()
    {
        var dialog = new MultiplayerChatDialog(new ChatModule());
        Widget box = ChatBox(dialog);
        Keyboard.EnterText("abc");
        box.Input.LastKey = Key.BackSpace;
        box.Update();
        // This BackSpace also arrives as the typed character \b; it must delete once, not once as
        // a key and again as text, so abc loses two characters in all and becomes a.
        box.Input.LastChar = '\b';
        box.Input.LastKey = Key.BackSpace;
        box.Update();
        Assert.Equal("a", dialog.InputText);

        // Enter arriving with a typed \r submits instead of inserting the character; outside a
        // session the submit fails and the status label is no longer empty.
        box.Input.LastChar = '\r';
        box.Input.LastKey = Key.Enter;
        box.Update();
        Assert.NotEmpty(dialog.Children.Find<LabelWidget>("LanriZoChatStatus").Text);
    }

    [Fact]
    public void ChatBox_StopsAt200Units_WithoutSplittingAPair()
    {
        var dialog = new MultiplayerChatDialog(new ChatModule());
        // 199 units plus a two-unit pair would make 201, over the 200-unit limit, so the pair is
        // dropped whole and 199 remain.
        Keyboard.EnterText(new string('a', 199) + "\U0001F600");
        ChatBox(dialog).Update();
        Assert.Equal(199, dialog.InputText.Length);

        // One more unit reaches exactly 200; the next one is refused.
        Assert.True(dialog.TryAppendInput("b"));
        Assert.False(dialog.TryAppendInput("c"));
        Assert.Equal(200, dialog.InputText.Length);
    }

    [Fact]
    public void Chat_OutsideASession_IsRefusedAndKeepsTheLine()
    {
        var overlay = new ChatOverlayAttacher(new ChatModule());
        Assert.False(overlay.TryAutomationOpen(out string error));
        Assert.StartsWith("not_in_session", error);

        var dialog = new MultiplayerChatDialog(new ChatModule());
        dialog.TryAppendInput("hi");
        // The failed send keeps the typed line, so it is not lost.
        Assert.False(dialog.TrySubmit(out error));
        Assert.StartsWith("send_failed", error);
        Assert.Equal("hi", dialog.InputText);
    }

    [Fact]
    public void JoinRequest_EscapeMeansLater()
    {
        var decisions = new List<string>();
        var dialog = new JoinRequestDialog("Bob wants to join", decisions.Add);
        DialogsManager.ShowDialog(null!, dialog);
        // Escape closes the dialog and reports Later to the callback exactly once.
        Program.Execute("key Escape");
        Program.RunFrame();
        Assert.Equal(new[] { "Later" }, decisions);
        Assert.DoesNotContain(dialog, DialogsManager.Dialogs);
    }

    [Fact]
    public void HostSettings_ShowsTheStatesAndRunsTheClickedAction()
    {
        int banKicks = 0;
        // Only the first two arguments, which report true and false, and the sixth, which counts
        // clicks, are given; the test never touches the null ones.
        var widget = new HostSettingsWidget(() => true, () => false, null!, null!, null!, () => banKicks++, null!, null!, null!, null!);
        ScreensManager.CurrentScreen.Children.Add(widget);
        Program.RunFrame();
        // The first getter reads as AUTO HOST: ON and the second as AUTO APPROVE: OFF.
        Assert.Equal("AUTO HOST: ON", widget.Children.Find<ButtonWidget>("AutoHost").Text);
        Assert.Equal("AUTO APPROVE: OFF", widget.Children.Find<ButtonWidget>("AutoApprove").Text);

        Program.Execute("click BanKick");
        Program.RunFrame();
        Assert.Equal(1, banKicks);
        // Removed so the widget does not stay on the shared current screen for later tests.
        ScreensManager.CurrentScreen.Children.Remove(widget);
    }

    [Fact]
    public void SkinCatalog_ListsOnlyCustomSkinsWithPowerOfTwoSidesWithinTheLimit()
    {
        // Builds a file of the given length with a fixed header, then width and height as
        // big-endian 16-bit values at bytes 18-19 and 22-23; everything else stays zero.
        static byte[] Png(int width, int height, int length)
        {
            byte[] data = new byte[length];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(data, 0);
            // A width of 64 gives byte 18 = 0 and byte 19 = 64.
            data[18] = (byte)(width >> 8); data[19] = (byte)width;
            data[22] = (byte)(height >> 8); data[23] = (byte)height;
            return data;
        }
        string folder = global::Engine.Storage.GetSystemPath(CharacterSkinsManager.SkinsDirectoryName);
        Directory.CreateDirectory(folder);
        // ok is 64 by 32, odd is 48 wide, which is not a power of two, and big has power-of-two
        // sides but 262145 bytes, so only its length can exclude it.
        File.WriteAllBytes(Path.Combine(folder, "ok.scskin"), Png(64, 32, 100));
        File.WriteAllBytes(Path.Combine(folder, "odd.scskin"), Png(48, 64, 100));
        File.WriteAllBytes(Path.Combine(folder, "big.scskin"), Png(64, 64, 262145));

        // The built-in Male skin comes first, followed by the single custom file that passes both
        // checks.
        Assert.Equal(new[] { "Male", "ok.scskin" }, CharacterSkinCatalog.NamesForClass(PlayerClass.Male, true));
    }
}
