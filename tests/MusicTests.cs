/*
 * Drives RE_MusicPlayer against a 16-byte zeroed file in the temp folder, checking how the play
 * state moves through Start, Play, Pause, Resume and Stop, and how ToString switches to the
 * nickname. A second test counts open MCI devices through winmm to show that each player opens its
 * own device even when both use the same file. A third checks that Start fails for a null path and
 * for a file that does not exist.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using ZALVETIA.Rescue.Lib;

public class MusicTests
{
    [Fact]
    public void Player_PlaysPausesAndStopsThroughWinmm()
    {
        string file = Path.Combine(Path.GetTempPath(), "theme.mp3");
        File.WriteAllBytes(file, new byte[16]);
        RE_MusicPlayer player = new RE_MusicPlayer(file);
        Assert.True(player.Start());
        // Start alone leaves the player in Stop until Play is called.
        Assert.Equal(PlayState.Stop, player.GetPlayState());
        player.Play();
        Assert.Equal(PlayState.Playing, player.GetPlayState());
        player.Pause();
        player.Resume();
        Assert.Equal(PlayState.Playing, player.GetPlayState());
        // Calling Play while already playing keeps the state at Playing.
        player.Play();
        Assert.Equal(PlayState.Playing, player.GetPlayState());
        player.Stop();
        Assert.Equal(PlayState.Stop, player.GetPlayState());
        player.bLoop = true;
        player.Play();
        // With looping on, NewAction records the action ID and leaves playback running.
        player.NewAction(3);
        Assert.Equal(new object[] { 3, PlayState.Playing }, new object[] { player.MyActionID, player.GetPlayState() });
        // By default ToString ends with the type name after its last dot; once nickname is set,
        // ToString returns it instead.
        Assert.Equal("RE_MusicPlayer", player.ToString().Substring(player.ToString().LastIndexOf('.') + 1));
        player.nickname = "Theme";
        Assert.Equal("Theme", player.ToString());
    }

    [DllImport("winmm.dll")]
    static extern long mciSendString(string strCommand, StringBuilder strReturn, int iReturnLength, IntPtr hwndCallback);

    /// <summary>
    /// Returns the number of MCI devices open in this process; int.Parse throws if the reply is not
    /// a number.
    /// </summary>
    static int OpenDevices()
    {
        StringBuilder count = new StringBuilder(16);
        mciSendString("sysinfo all quantity open", count, count.Capacity, IntPtr.Zero);
        return int.Parse(count.ToString());
    }

    [Fact]
    public void TwoPlayers_KeepTheirOwnMedia()
    {
        string file = Path.Combine(Path.GetTempPath(), "theme.mp3");
        File.WriteAllBytes(file, new byte[16]);
        RE_MusicPlayer music = new RE_MusicPlayer(file), effect = new RE_MusicPlayer(file);
        int before = OpenDevices();
        music.Start();
        music.Play();
        effect.Start();
        // Only music is playing, yet the count still grows by two, so each Start opens a separate
        // device.
        Assert.Equal(before + 2, OpenDevices());
        effect.Stop();
        // Stopping one player closes only its own device, and the other stays open.
        Assert.Equal(before + 1, OpenDevices());
        music.Stop();
    }

    [Fact]
    public void Start_RefusesNoFileOrAMissingOne()
    {
        Assert.False(new RE_MusicPlayer(null).Start());
        Assert.False(new RE_MusicPlayer(Path.Combine(Path.GetTempPath(), "no-such.mp3")).Start());
    }
}
