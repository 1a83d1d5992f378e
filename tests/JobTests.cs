using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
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
    
        [Fact]
        public void EasyListsFourteenPicturesThatWrapJumpAndAreLimitedInTrial()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                game.Choose("Start Game");
                GameDriver.WaitFor(() => game.Items[0] == "Easy");
                Assert.Equal(new[] { "Easy", "Medium", "Hard", "Ultra" }, game.Items);
                game.Choose("Easy");
                GameDriver.WaitFor(() => game.Items.Length == 14);
                Assert.Equal(Enumerable.Range(1, 14).Select(i => "Puzzle " + i), game.Items);

                game.HoldUntil("Up", () => game.SelItem != 0);
                Assert.Equal(13, game.SelItem);
                game.HoldUntil("Next", () => game.SelItem != 13);
                Assert.Equal(2, game.SelItem);
                game.HoldUntil("Prior", () => game.SelItem != 2);
                Assert.Equal(13, game.SelItem);
                game.HoldUntil("Down", () => game.SelItem != 13);
                Assert.Equal(0, game.SelItem);

                game.Choose("Puzzle 4");
                GameDriver.WaitFor(() => game.MenuMessage.isVisible);
                Assert.Equal("Puzzle unavailable in this trial version.  Press [A] to continue.", game.MenuMessage.messageText);
                Assert.Null(game.Puzzle);
                game.Press("a");
                GameDriver.WaitFor(() => !game.MenuMessage.isVisible);
                Assert.Equal(0, game.State);
            }
        }

        [Fact]
        public void APlayerJoinsAndPlaysAnEasyBoardToAWin()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                game.OpenPuzzle("Easy", 1);
                game.Press("b");
                GameDriver.WaitFor(() => game.State == 0 && game.Items[0] == "Start Game");
                Assert.Null(game.Puzzle);
                Assert.DoesNotContain("New Puzzle", game.Items);

                game.OpenPuzzle("Easy", 1);
                game.JoinAndBegin();
                object board = game.Board(0);
                game.Press("x");
                GameDriver.WaitFor(() => GameDriver.Get<bool>(board, "numbers"));
                game.HoldUntil("y", () => GameDriver.Get<bool>(board, "drawOriginal"));
                GameDriver.WaitFor(() => !GameDriver.Get<bool>(board, "drawOriginal"));

                object puzzle = game.Puzzle;
                game.PlayToWin();
                GameDriver.WaitFor(() => game.PuzzleState == 3);
                Assert.Equal("Player 1 has achieved a new high score.  Press [A] to continue.",
                    GameDriver.Get<Message>(puzzle, "gameMessage").messageText);
                HighScore best = SharedData.settings.GetHighScore(1, 0);
                Assert.Equal("Player 1", best.GamerTag);
                Assert.Equal((int)GameDriver.Get<double>(puzzle, "timeRunning"), best.time);
                Assert.True(best.time > 0);
                Assert.Null(SharedData.settings.GetHighScore(1, 1));

                game.Press("a");
                GameDriver.WaitFor(() => game.State == 0 && game.Items[0] == "Start Game");
            }
        }

        [Fact]
        public void StartPausesAndResumeBOrStartGoBackToTheSameBoard()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                game.OpenPuzzle("Easy", 2);
                game.JoinAndBegin();
                object puzzle = game.Puzzle;
                Rectangle[,] board = (Rectangle[,])GameDriver.Get<Rectangle[,]>(game.Board(0), "sections").Clone();

                foreach (string resume in new[] { "Resume", "b", "Return" })
                {
                    game.Press("Return");
                    GameDriver.WaitFor(() => game.State == 0);
                    Assert.Equal(new[] { "Resume", "Purchase Game", "Load Game", "Save Game", "Options + Controls", "Credits", "New Puzzle", "Exit" }, game.Items);
                    if (resume == "Resume")
                        game.Choose(resume);
                    else
                        game.Press(resume);
                    GameDriver.WaitFor(() => game.State == 1 && game.PuzzleState == 1);
                    Assert.Same(puzzle, game.Puzzle);
                    Assert.Equal(board, GameDriver.Get<Rectangle[,]>(game.Board(0), "sections"));
                }

                game.Press("Return");
                GameDriver.WaitFor(() => game.State == 0);
                game.Choose("New Puzzle");
                game.Choose("Confirm");
                GameDriver.WaitFor(() => game.Items[0] == "Start Game");
                Assert.Null(game.Puzzle);
                Assert.DoesNotContain("New Puzzle", game.Items);
            }
        }
    }
}
