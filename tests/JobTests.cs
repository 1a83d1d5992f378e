/*
 * End-to-end tests that run the real game through GameDriver, step its menus with simulated key or
 * pad presses, and read its private fields by reflection to check menu items, game states,
 * messages, high scores and the files written under the storage folder. Each test first calls
 * NewHome, so it starts with an empty save folder and the trial on. Some tests dispose one
 * GameDriver and build a second on the same home folder, to prove that what the first run wrote is
 * read back on the next start. All tests share one game thread and the static SharedData, so they
 * run one after another.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Puzzlix.Tests
{
    public class JobTests
    {
        /// <summary>
        /// At start in a trial, the main menu offers Purchase Game, and the settings object holds a
        /// reference to the very object kept in SharedData.gameSettings, not a copy. Default
        /// settings (music and sounds on) are already written to disk by the time the menu shows.
        /// </summary>
        [Fact]
        public void StartShowsTheMenuWithSettingsOnTheChosenDevice()
        {
            GameDriver.NewHome();
            // The constructor returns only once the menu exists and gameState is 0, so Items can
            // be read at once with no wait.
            using (GameDriver game = new GameDriver())
            {
                Assert.Equal(new[] { "Start Game", "Purchase Game", "Load Game", "Save Game", "Options + Controls", "Credits", "Exit" }, game.Items);
                Assert.Same(SharedData.gameSettings, GameDriver.Get(SharedData.settings, "device"));
                // The check needs Music and SFX side by side with no whitespace between them, so
                // it depends on how the settings file is written.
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
                // Choose returns once [A] has been read, but the menu swaps to its new list on a
                // later frame, so each step waits for the expected first item.
                GameDriver.WaitFor(() => game.Items[0] == "Confirm Exit");
                game.Choose("Cancel");
                GameDriver.WaitFor(() => game.Items[0] == "Start Game");
                game.Choose("Exit");
                GameDriver.WaitFor(() => game.Items[0] == "Confirm Exit");
                game.Choose("Confirm Exit");
                // Ended waits up to ten seconds for the game loop to return; Dispose then finds
                // the event set and does not call Exit again.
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

                // The asserts fit wrap-around on 14 items and a page jump of three: Up from 0
                // gives 13; Next from 13 gives 13+3=16, less 14 is 2; Prior from 2 gives -1, plus
                // 14 is 13; Down from 13 gives 0.
                game.HoldUntil("Up", () => game.SelItem != 0);
                Assert.Equal(13, game.SelItem);
                game.HoldUntil("Next", () => game.SelItem != 13);
                Assert.Equal(2, game.SelItem);
                game.HoldUntil("Prior", () => game.SelItem != 2);
                Assert.Equal(13, game.SelItem);
                game.HoldUntil("Down", () => game.SelItem != 13);
                Assert.Equal(0, game.SelItem);

                // In a trial, picture 4 of Easy is refused: a message shows, no puzzle is built,
                // and after [A] the game is still in the menu state.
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
                // [B] before anyone joins leaves the picture and goes back to the main menu; no
                // puzzle is kept, so the menu does not offer New Puzzle.
                game.Press("b");
                GameDriver.WaitFor(() => game.State == 0 && game.Items[0] == "Start Game");
                Assert.Null(game.Puzzle);
                Assert.DoesNotContain("New Puzzle", game.Items);

                game.OpenPuzzle("Easy", 1);
                game.JoinAndBegin();
                object board = game.Board(0);
                // [X] turns the tile numbers on. [Y] shows the original picture only while held:
                // HoldUntil releases it once drawOriginal is true, and the next wait checks that
                // it clears again.
                game.Press("x");
                GameDriver.WaitFor(() => GameDriver.Get<bool>(board, "numbers"));
                game.HoldUntil("y", () => GameDriver.Get<bool>(board, "drawOriginal"));
                GameDriver.WaitFor(() => !GameDriver.Get<bool>(board, "drawOriginal"));

                object puzzle = game.Puzzle;
                game.PlayToWin();
                GameDriver.WaitFor(() => game.PuzzleState == 3);
                Assert.Equal("Player 1 has achieved a new high score.  Press [A] to continue.",
                    GameDriver.Get<Message>(puzzle, "gameMessage").messageText);
                // The first argument is the picture and the second the difficulty, Easy being 0,
                // so a win on Easy picture 1 fills only (1, 0) and leaves (1, 1) empty.
                HighScore best = SharedData.settings.GetHighScore(1, 0);
                Assert.Equal("Player 1", best.GamerTag);
                // The stored best time is the running time in seconds, truncated to an int; a
                // solved board must give more than zero.
                Assert.Equal((int)GameDriver.Get<double>(puzzle, "timeRunning"), best.time);
                Assert.True(best.time > 0);
                Assert.Null(SharedData.settings.GetHighScore(1, 1));

                game.Press("a");
                GameDriver.WaitFor(() => game.State == 0 && game.Items[0] == "Start Game");
                // Leaving the won puzzle disposes its picture texture, while the test still holds
                // the old puzzle object it read it from.
                Assert.True(GameDriver.Get<Texture2D>(puzzle, "puzzle").IsDisposed);

                // With no settings yet, the win is told without a best time.
                GameDriver.NoSettingsYet();
                // Settings stay null here because settingsRes is now a task that is never started.
                game.OpenPuzzle("Easy", 1);
                game.JoinAndBegin();
                puzzle = game.Puzzle;
                game.PlayToWin();
                GameDriver.WaitFor(() => game.PuzzleState == 3);
                Assert.Equal("Player 1 has won.  Press [A] to exit.", GameDriver.Get<Message>(puzzle, "gameMessage").messageText);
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
                // Clone takes a snapshot; comparing against the live array would compare it with
                // itself and always pass.
                Rectangle[,] board = (Rectangle[,])GameDriver.Get<Rectangle[,]>(game.Board(0), "sections").Clone();

                // The three ways back from pause: choosing Resume, pressing [B], and pressing
                // [START] (Return) again.
                foreach (string resume in new[] { "Resume", "b", "Return" })
                {
                    game.Press("Return");
                    GameDriver.WaitFor(() => game.State == 0);
                    // While a puzzle is paused, the menu shows Resume in place of Start Game and
                    // adds New Puzzle.
                    Assert.Equal(new[] { "Resume", "Purchase Game", "Load Game", "Save Game", "Options + Controls", "Credits", "New Puzzle", "Exit" }, game.Items);
                    if (resume == "Resume")
                        game.Choose(resume);
                    else
                        game.Press(resume);
                    GameDriver.WaitFor(() => game.State == 1 && game.PuzzleState == 1);
                    // Resuming goes back to the same puzzle object with its tiles unmoved, rather
                    // than building a new one.
                    Assert.Same(puzzle, game.Puzzle);
                    Assert.Equal(board, GameDriver.Get<Rectangle[,]>(game.Board(0), "sections"));
                }

                game.Press("Return");
                GameDriver.WaitFor(() => game.State == 0);
                // New Puzzle asks for confirmation, and confirming drops the paused puzzle and
                // returns to the main menu.
                game.Choose("New Puzzle");
                game.Choose("Confirm");
                GameDriver.WaitFor(() => game.Items[0] == "Start Game");
                Assert.Null(game.Puzzle);
                Assert.DoesNotContain("New Puzzle", game.Items);
            }
        }
    
        [Fact]
        public void TwoPadsPlayTheirOwnBoardsAndATrialRefusesAThird()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                // AttachPad uses the count of connected pads as the new index, so with none at
                // start these pads take indexes 0, 1 and 2.
                VirtualPad[] pads = { game.AttachPad(), game.AttachPad(), game.AttachPad() };
                game.Pad = pads[0];
                game.OpenPuzzle("Easy", 3);
                // Each pad presses [A] to join; the third join makes the trial show its two-player
                // limit, in PuzzleState 5, with only two players counted.
                foreach (VirtualPad pad in pads)
                {
                    game.Pad = pad;
                    game.Press("a");
                }
                GameDriver.WaitFor(() => game.PuzzleState == 5);
                Assert.Equal("2 Players maximum in trial version!  Press [A] to continue.",
                    GameDriver.Get<Message>(game.Puzzle, "gameMessage").messageText);
                Assert.Equal(2, GameDriver.Get<int>(game.Puzzle, "playerCount"));
                // Dismissing the message with the first pad returns to PuzzleState 0, where
                // [START] begins play as in JoinAndBegin.
                game.Pad = pads[0];
                game.Press("a");
                GameDriver.WaitFor(() => game.PuzzleState == 0);
                game.Press("Return");
                GameDriver.WaitFor(() => game.PuzzleState == 1);

                int holeX = GameDriver.Get<int>(game.Board(0), "pX");
                int holeY = GameDriver.Get<int>(game.Board(0), "pY");
                // The tile beside the hole is taken from the left, or from the right when the hole
                // is in column 0, so it is always on the board.
                int tileX = holeX > 0 ? holeX - 1 : holeX + 1;
                // Both boards begin with the hole in the same column, and each pad moves a tile on
                // its own board only, through Slide's wait on that board's hole.
                for (int player = 0; player < 2; player++)
                {
                    object board = game.Board(player);
                    Assert.Equal(holeX, GameDriver.Get<int>(board, "pX"));
                    game.Pad = pads[player];
                    game.Slide(board, tileX, holeY);
                }
            }
        }
    
        [Fact]
        public void MusicAndSoundsSwitchedOffAreReadBackOffOnTheNextStart()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                // With no settings, Options + Controls shows a message. After settingsRes is
                // cleared, the wait holds until SharedData.settings is set again, and only then do
                // the options open.
                GameDriver.NoSettingsYet();
                ExpectMessage(game, "Options + Controls", "No settings file has been found.");
                SharedData.settingsRes = null;
                GameDriver.WaitFor(() => SharedData.settings != null);
                game.Choose("Options + Controls");
                GameDriver.WaitFor(() => game.Items[0] == "Music:  On" && game.Items[1] == "Sounds: On");
                // [A] on item 0 switches music off; [A] on item 1 switches sounds off. Both values
                // reach the settings file at once, before the game ends.
                game.Press("a");
                game.HoldUntil("Down", () => game.SelItem == 1);
                game.Press("a");
                GameDriver.WaitFor(() => game.Items[0] == "Music:  Off" && game.Items[1] == "Sounds: Off");
                Assert.Contains("<Music>False</Music><SFX>False</SFX>", File.ReadAllText(GameDriver.SettingsFile));
                // Down from item 1 lands back on item 0, so the options selection wraps after the
                // second item.
                game.HoldUntil("Down", () => game.SelItem != 1);
                Assert.Equal(0, game.SelItem);
            }
            // No NewHome here, so the new game reads the settings file the first run wrote.
            using (GameDriver game = new GameDriver())
            {
                Assert.False(SharedData.settings.PlayMusic);
                Assert.False(SharedData.settings.PlaySound);
            }
        }

        [Fact]
        public void ABestTimeIsReadBackAfterARestartForItsPictureAndDifficultyOnly()
        {
            GameDriver.NewHome();
            int time;
            using (GameDriver game = new GameDriver())
            {
                game.OpenPuzzle("Easy", 2);
                game.JoinAndBegin();
                object puzzle = game.Puzzle;
                game.PlayToWin();
                GameDriver.WaitFor(() => game.PuzzleState == 3);
                // The time is read before the game ends, as the puzzle is gone once the next run
                // starts.
                time = (int)GameDriver.Get<double>(puzzle, "timeRunning");
            }
            using (GameDriver game = new GameDriver())
            {
                // Only Easy picture 2 has a best time; neither another difficulty for the same
                // picture nor another picture gets one.
                HighScore best = SharedData.settings.GetHighScore(2, 0);
                Assert.Equal("Player 1", best.GamerTag);
                Assert.Equal(time, best.time);
                Assert.Null(SharedData.settings.GetHighScore(2, 1));
                Assert.Null(SharedData.settings.GetHighScore(1, 0));
            }
        }

        [Fact]
        public void ATrialRefusesSavingAndLoading()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                ExpectMessage(game, "Load Game", "Savegames are unavailable in the trial version.  Press [A] to continue.");
                // With no puzzle running, Save Game reports that there is nothing to save rather
                // than the trial refusal; with a paused game the trial message shows instead, and
                // no save name is recorded.
                ExpectMessage(game, "Save Game", "No game in progress to save!  Press [A] to continue.");
                game.OpenPuzzle("Easy", 1);
                game.JoinAndBegin();
                game.Press("Return");
                GameDriver.WaitFor(() => game.State == 0);
                ExpectMessage(game, "Save Game", "Savegames are unavailable in the trial version.  Press [A] to continue.");
                Assert.Empty(SharedData.settings.Saves);
            }
        }

        [Fact]
        public void APaidGameSavesAPausedBoardAndLoadsItBackWithOnePad()
        {
            GameDriver.NewHome();
            // Listed saves that cannot be shown: one gone, one no save, one with no screenshot.
            string container = Path.GetDirectoryName(GameDriver.SettingsFile);
            // The container folder matches what OpenContainer("Puzzlix") makes, so these files and
            // the settings file are in place before the game starts and reads them.
            Directory.CreateDirectory(container);
            File.WriteAllText(Path.Combine(container, "save-garbage"), "garbage");
            using (StreamWriter writer = File.CreateText(Path.Combine(container, "save-blank")))
                new XmlSerializer(typeof(SaveGame)).Serialize(writer, new SaveGame());
            // The settings file names three saves: save-gone has no file, save-garbage is not XML,
            // and save-blank is a default SaveGame with no screenshot.
            File.WriteAllText(GameDriver.SettingsFile, "<Root><Sound><Music>True</Music><SFX>True</SFX></Sound>" +
                "<Saves><Save>save-gone</Save><Save>save-garbage</Save><Save>save-blank</Save></Saves></Root>");
            using (GameDriver game = new GameDriver())
            {
                // The menu drops Purchase Game on a later frame, so the wait shows that the paid
                // state is in effect before saving is tried.
                Guide.IsTrialMode = false;
                GameDriver.WaitFor(() => !game.Items.Contains("Purchase Game"));
                ExpectMessage(game, "Save Game", "No game in progress to save!  Press [A] to continue.");
                // None of the three listed saves can be shown, so loading reports that none were
                // found.
                ExpectMessage(game, "Load Game", "No savegames found!  Press [A] to continue.");

                game.AttachPad();
                game.OpenPuzzle("Easy", 1);
                game.JoinAndBegin();
                Rectangle[,] first = SavePaused(game);
                PresentationParameters screen = game.Game.GraphicsDevice.PresentationParameters;
                // The stored screenshot is a quarter of the back buffer on each side.
                Assert.Equal(screen.BackBufferWidth / 4, SharedData.screenshot.Width);
                Assert.Equal(screen.BackBufferHeight / 4, SharedData.screenshot.Height);
                // Saves[0] being the new name, and the later check that Saves holds only
                // firstName, show that the three unshowable names are dropped from the list.
                string firstName = SharedData.settings.Saves[0];
                Assert.Contains("<SaveGame", File.ReadAllText(Path.Combine(container, firstName)));
                Assert.Contains("<Save>" + firstName + "</Save>", File.ReadAllText(GameDriver.SettingsFile));

                // A second save, a move and a second later, is listed first and deleted with [X].
                game.Choose("Resume");
                GameDriver.WaitFor(() => game.PuzzleState == 1);
                object board = game.Board(0);
                int holeX = GameDriver.Get<int>(board, "pX");
                game.Slide(board, holeX > 0 ? holeX - 1 : holeX + 1, GameDriver.Get<int>(board, "pY"));
                // One second apart gives the two saves distinct saved times, which the ordering
                // check below depends on.
                Thread.Sleep(1000);
                SavePaused(game);
                string secondName = SharedData.settings.Saves[1];
                game.Choose("Load Game");
                // The load screen lists the newest save first, though Saves keeps the newer name
                // second.
                GameDriver.WaitFor(() => GameDriver.Get(game.Menu, "saveGames") != null && game.Items[0] == "Er");
                List<SaveGame> saves = GameDriver.Get<List<SaveGame>>(game.Menu, "saveGames");
                Assert.Equal(2, saves.Count);
                Assert.True(saves[0].saved > saves[1].saved);
                // [Right] steps savePointer until it shows the newest save, index 0, so [X]
                // deletes the second save: its file, its name in Saves and its entry in the
                // settings file.
                while (GameDriver.Get<int>(game.Menu, "savePointer") != 0)
                {
                    int shown = GameDriver.Get<int>(game.Menu, "savePointer");
                    game.HoldUntil("Right", () => GameDriver.Get<int>(game.Menu, "savePointer") != shown);
                }
                game.Press("x");
                GameDriver.WaitFor(() => saves.Count == 1);
                Assert.Equal(new[] { firstName }, SharedData.settings.Saves);
                Assert.False(File.Exists(Path.Combine(container, secondName)));
                Assert.DoesNotContain(secondName, File.ReadAllText(GameDriver.SettingsFile));

                // Loading builds a new puzzle object in PuzzleState 4 with the first save's tiles,
                // and the menu offers Resume until [START] resumes play.
                object saved = game.Puzzle;
                game.Press("a");
                GameDriver.WaitFor(() => game.Puzzle != saved && game.State == 1);
                Assert.Equal(4, game.PuzzleState);
                Assert.Equal(first, GameDriver.Get<Rectangle[,]>(game.Board(0), "sections"));
                Assert.Equal("Resume", game.Items[0]);
                game.Press("Return");
                GameDriver.WaitFor(() => game.PuzzleState == 1);

                // With the pad unplugged, the keyboard's [START] goes on with a loaded game.
                game.Press("Return");
                GameDriver.WaitFor(() => game.State == 0);
                game.Choose("Load Game");
                GameDriver.WaitFor(() => game.Items[0] == "Er");
                // The save is loaded again while the pad is attached; after the pad is unplugged
                // and the game counts the keyboard alone, the keyboard's Return still starts the
                // loaded game.
                saved = game.Puzzle;
                game.Press("a");
                GameDriver.WaitFor(() => game.Puzzle != saved && game.PuzzleState == 4);
                game.Pad.Detach();
                game.Pad = null;
                GameDriver.WaitFor(() => SharedData.keyboardOnly);
                game.Press("Return");
                GameDriver.WaitFor(() => game.PuzzleState == 1);
            }
        }

        [Fact]
        public void CreditsOpenAndBLeavesThem()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                // Credits replace the menu items until [B] returns to the main menu.
                game.Choose("Credits");
                GameDriver.WaitFor(() => game.Items[0] == "Game & Gameplay:");
                game.Press("b");
                GameDriver.WaitFor(() => game.Items[0] == "Start Game");
            }
        }

        [Fact]
        public void PurchaseNeedsASignedInGamer()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                // Nobody is signed in, as SignedInGamers is always empty, so Purchase Game shows
                // the sign-in message.
                ExpectMessage(game, "Purchase Game", "Must be signed into Xbox LIVE.  Press [A] to continue.");
            }
        }

        [Fact]
        public void TheSongsPlayWhileMusicIsOnAndStopWhenItIsSwitchedOff()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                // The menu's own song is the active song as soon as the menu shows with music on.
                GameDriver.WaitFor(() => MediaPlayer.State == MediaState.Playing);
                Assert.Same(GameDriver.Get(game.Menu, "menuMusic"), MediaPlayer.Queue.ActiveSong);
                game.Choose("Options + Controls");
                game.Press("a");
                GameDriver.WaitFor(() => MediaPlayer.State == MediaState.Stopped);
                // The half-second pause checks that the music stays stopped, not just that it
                // paused for a frame.
                Thread.Sleep(500);
                Assert.Equal(MediaState.Stopped, MediaPlayer.State);
                game.Press("a");
                GameDriver.WaitFor(() => MediaPlayer.State == MediaState.Playing);

                // [B] leaves the options. The puzzle then plays one of its own background tracks,
                // not the menu song.
                game.Press("b");
                game.OpenPuzzle("Easy", 1);
                Track[] tracks = GameDriver.Get<Track[]>(game.Puzzle, "backgroundMusic");
                GameDriver.WaitFor(() => MediaPlayer.State == MediaState.Playing && tracks.Any(t => t.track == MediaPlayer.Queue.ActiveSong));
            }
        }

        /// <summary>
        /// Chooses the item, reads the message it shows and closes it with [A].
        /// </summary>
        static void ExpectMessage(GameDriver game, string item, string message)
        {
            // Choose waits until the item is listed before stepping to it, so this works right
            // after a menu change.
            game.Choose(item);
            GameDriver.WaitFor(() => game.MenuMessage.isVisible);
            Assert.Equal(message, game.MenuMessage.messageText);
            game.Press("a");
            GameDriver.WaitFor(() => !game.MenuMessage.isVisible);
        }

        /// <summary>
        /// Pauses with [START], saves from the menu, and returns the board as it was saved.
        /// </summary>
        static Rectangle[,] SavePaused(GameDriver game)
        {
            game.Press("Return");
            GameDriver.WaitFor(() => game.State == 0);
            // The snapshot is taken while paused, before saving, so it is the board the save
            // should hold.
            Rectangle[,] board = (Rectangle[,])GameDriver.Get<Rectangle[,]>(game.Board(0), "sections").Clone();
            game.Choose("Save Game");
            // Waiting for this exact text, not just a visible message, holds until the save has
            // finished.
            GameDriver.WaitFor(() => game.MenuMessage.messageText == "Game Saved.  Press [A] to continue.");
            game.Press("a");
            GameDriver.WaitFor(() => !game.MenuMessage.isVisible);
            return board;
        }
    }
}
