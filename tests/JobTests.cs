using System.IO;
using Xunit;

namespace Puzzlix.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartShowsTheMenuWithSettingsOnTheChosenDevice()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                Assert.Equal(new[] { "Start Game", "Purchase Game", "Load Game", "Save Game", "Options + Controls", "Credits", "Exit" }, game.Items);
                Assert.Same(SharedData.gameSettings, GameDriver.Get(SharedData.settings, "device"));
                Assert.Contains("<Music>True</Music><SFX>True</SFX>", File.ReadAllText(GameDriver.SettingsFile));
            }
        }

        [Fact]
        public void ExitConfirmEndsTheLoopAndCancelGoesBack()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                game.Choose("Exit");
                GameDriver.WaitFor(() => game.Items[0] == "Confirm Exit");
                game.Choose("Cancel");
                GameDriver.WaitFor(() => game.Items[0] == "Start Game");
                game.Choose("Exit");
                GameDriver.WaitFor(() => game.Items[0] == "Confirm Exit");
                game.Choose("Confirm Exit");
                Assert.True(game.Ended);
            }
        }
    }
}
