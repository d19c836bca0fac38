/*
 * Boots the game and checks that the dump of scene zero lists the free-tune button and the volume
 * slider.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void SceneZeroIsTheMenuAndAnswersTypedCommands()
    {
        using var game = new Game();
        string dump = game.Do("wait 0.5", "dump");
        Assert.Contains("#btn-0 \"FREE TUNE\"", dump);
        Assert.Contains("#volume-slider", dump);
    }
}
