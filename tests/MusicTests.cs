using System.IO;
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
        Assert.Equal(PlayState.Stop, player.GetPlayState());
        player.Play();
        Assert.Equal(PlayState.Playing, player.GetPlayState());
        player.Pause();
        player.Resume();
        Assert.Equal(PlayState.Pause, player.GetPlayState());
        player.Play();
        Assert.Equal(PlayState.Playing, player.GetPlayState());
        player.Stop();
        Assert.Equal(PlayState.Stop, player.GetPlayState());
        player.bLoop = true;
        player.Play();
        player.NewAction(3);
        Assert.Equal(new object[] { 3, PlayState.Playing }, new object[] { player.MyActionID, player.GetPlayState() });
        Assert.Equal("RE_MusicPlayer", player.ToString().Substring(player.ToString().LastIndexOf('.') + 1));
        player.nickname = "Theme";
        Assert.Equal("Theme", player.ToString());
    }

    [Fact]
    public void Start_RefusesNoFileOrAMissingOne()
    {
        Assert.False(new RE_MusicPlayer(null).Start());
        Assert.False(new RE_MusicPlayer(Path.Combine(Path.GetTempPath(), "no-such.mp3")).Start());
    }
}
