/*
 * Tests check several things. Settings must carry music, sound, best times and save names over to
 * a fresh Settings object, and must leave the file untouched after a failed read. Rectangle grids
 * must survive conversion to jagged arrays and back. A slide puzzle shuffle must keep the hole in
 * place and still vary the board. A save game must survive an XML round trip. Each settings test
 * starts from GameDriver.NewHome and reads a property before changing anything, because the last
 * test shows nothing is written until a read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Xunit;

namespace Puzzlix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ANewSettingsFileHasMusicAndSoundOn()
        {
            GameDriver.NewHome();
            Settings settings = new Settings(new StorageDevice());
            Assert.True(settings.PlayMusic);
            Assert.True(settings.PlaySound);
            Assert.Empty(settings.Saves);
            // Reading the properties above is enough to put the defaults on disk, and the raw text
            // shows both flags written as True.
            Assert.Contains("<Music>True</Music><SFX>True</SFX>", File.ReadAllText(GameDriver.SettingsFile));
        }

        [Fact]
        public void WhatOneSettingsWritesANewOneReadsBack()
        {
            GameDriver.NewHome();
            Settings first = new Settings(new StorageDevice());
            Assert.True(first.PlayMusic);
            first.PlayMusic = false;
            first.PlaySound = false;
            first.AddHighScore(2, 1, "Player 1", 75);
            first.AddHighScore(2, 2, "Player 2", 90);
            // Save names are kept as given, so the second object must return this list entry for
            // entry.
            first.Saves.Add("save2026-01-01-9-00-00");
            first.WriteSetting();

            Settings second = new Settings(new StorageDevice());
            Assert.False(second.PlayMusic);
            Assert.False(second.PlaySound);
            Assert.Equal(75, second.GetHighScore(2, 1).time);
            Assert.Equal("Player 2", second.GetHighScore(2, 2).GamerTag);
            // Scores are keyed by picture and difficulty together, so (2, 1) and (2, 2) leave (1,
            // 1) with no entry, which reads back as null.
            Assert.Null(second.GetHighScore(1, 1));
            Assert.Equal(new[] { "save2026-01-01-9-00-00" }, second.Saves);
        }

        [Fact]
        public void ABestTimeIsReplacedOnlyByALowerOne()
        {
            GameDriver.NewHome();
            Settings settings = new Settings(new StorageDevice());
            // Reading first lets the accepted score below reach the file: the reread finds 59
            // without any WriteSetting call.
            Assert.True(settings.PlayMusic);
            Assert.True(settings.AddHighScore(1, 0, "Player 1", 60));
            Assert.False(settings.AddHighScore(1, 0, "Player 2", 61));
            // A tie does not count as better, so the first holder of 60 keeps the record.
            Assert.False(settings.AddHighScore(1, 0, "Player 2", 60));
            Assert.Equal("Player 1", settings.GetHighScore(1, 0).GamerTag);
            Assert.True(settings.AddHighScore(1, 0, "Player 2", 59));
            Settings reread = new Settings(new StorageDevice());
            Assert.True(reread.PlaySound);
            Assert.Equal(59, reread.GetHighScore(1, 0).time);
        }

        [Fact]
        public void NothingIsWrittenBeforeASuccessfulRead()
        {
            GameDriver.NewHome();
            Settings unread = new Settings(new StorageDevice());
            unread.PlaySound = false;
            // No property has been read yet, so these changes stay unwritten and the file is never
            // created.
            unread.AddHighScore(1, 0, "Player 1", 10);
            Assert.False(File.Exists(GameDriver.SettingsFile));

            // Two scores for one picture and difficulty stop the read partway.
            string broken = "<Root><Sound><Music>False</Music><SFX>True</SFX></Sound><Scores>" +
                "<Score><Puzzle>1</Puzzle><Difficulty>0</Difficulty><Gamertag>A</Gamertag><Time>5</Time></Score>" +
                "<Score><Puzzle>1</Puzzle><Difficulty>0</Difficulty><Gamertag>B</Gamertag><Time>6</Time></Score>" +
                "</Scores><Saves></Saves></Root>";
            Directory.CreateDirectory(Path.GetDirectoryName(GameDriver.SettingsFile));
            File.WriteAllText(GameDriver.SettingsFile, broken);
            Settings failed = new Settings(new StorageDevice());
            // Two entries for picture 1 at difficulty 0 make this first read throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => failed.PlayMusic);
            failed.PlayMusic = true;
            // Setting a property after the failed read leaves the file exactly as it was, rather
            // than replacing it with defaults.
            Assert.Equal(broken, File.ReadAllText(GameDriver.SettingsFile));
        }
    }

    public class RectangleFunctionsTests
    {
        [Fact]
        public void JaggedCopiesRoundTrip()
        {
            Rectangle[,] flat = new Rectangle[3, 4];
            Rectangle[,,] deep = new Rectangle[2, 3, 4];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                {
                    flat[i, j] = new Rectangle(i, j, 10 * i, 10 * j);
                    deep[1, i, j] = new Rectangle(j, i, 1, 2);
                }

            Rectangle[][] jagged = RectangleFunctions.Safe2DRect(flat);
            Assert.Equal(3, jagged.Length);
            Assert.Equal(4, jagged[0].Length);
            Assert.Equal(flat, RectangleFunctions.RectTo2DRect(jagged));
            // Only layer 1 of deep is filled, and layer 0 keeps default rectangles, which must
            // survive the round trip as well.
            Assert.Equal(deep, RectangleFunctions.RectTo3DRect(RectangleFunctions.Safe3DRect(deep)));

            // The copy shares nothing with the source.
            jagged[2][3] = Rectangle.Empty;
            // Changing the jagged copy must leave the flat source unchanged.
            Assert.Equal(new Rectangle(2, 3, 20, 30), flat[2, 3]);
        }
    }

    public class SlidePuzzleTests
    {
        [Fact]
        public void AShuffleGivesManyBoardsWithTheHoleBottomRightAndTheOtherTilesOnceEach()
        {
            GameDriver.NewHome();
            using (GameDriver game = new GameDriver())
            {
                game.OpenPuzzle("Easy", 1);
                // On the join screen nothing else draws from the puzzle's random numbers.
                SlidePuzzle puzzle = (SlidePuzzle)game.Puzzle;
                // The solved layout is read by field name, and the test expects a 3 by 3 grid on
                // Easy.
                Rectangle[,] solved = GameDriver.Get<Rectangle[,]>(puzzle, "originalSections");
                Assert.Equal(3, solved.GetLength(0));
                // A two-dimensional array enumerates row by row, so cell [2, 2] comes last, and
                // others holds the eight remaining pieces.
                HashSet<Rectangle> others = solved.Cast<Rectangle>().Where(r => r != solved[2, 2]).ToHashSet();
                HashSet<string> boards = new HashSet<string>();
                for (int n = 0; n < 50; n++)
                {
                    Rectangle[,] sections = (Rectangle[,])solved.Clone();
                    int pX = 2, pY = 2;
                    puzzle.Randomize(ref sections, ref pX, ref pY);
                    Assert.Equal((2, 2), (pX, pY));
                    // The first eight cells in row order are every cell but [2, 2], and they must
                    // be exactly the eight other pieces, each once.
                    Rectangle[] tiles = sections.Cast<Rectangle>().Take(8).ToArray();
                    Assert.Equal(8, tiles.Distinct().Count());
                    Assert.True(others.SetEquals(tiles));
                    boards.Add(string.Join(" ", tiles));
                }
                // More than 8 distinct boards in 50 runs shows the shuffle varies, so a result
                // that repeats among a few boards fails.
                Assert.True(boards.Count > 8, boards.Count + " different boards");
            }
        }
    }

    public class SaveGameTests
    {
        [Fact]
        public void ASaveGameRoundTripsThroughXml()
        {
            Rectangle[,] board = new Rectangle[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    board[i, j] = new Rectangle(40 * j, 40 * i, 40, 40);
            SaveGame save = new SaveGame();
            // Going by the final checks, these arguments land in puzzleID, subDivisions, players
            // and time, in that order.
            save.Setup(5, 3, 1, 125);
            save.Sections[0] = RectangleFunctions.Safe2DRect(board);
            save.positions[0] = new Vector4(2, 1, 0, 1);
            save.playerIndices[0] = PlayerIndex.Two;
            save.playerNames[0] = "";
            save.screenshot = "0001000100FF00FF";
            save.saved = new DateTime(2026, 12, 14, 9, 30, 0);

            XmlSerializer serializer = new XmlSerializer(typeof(SaveGame));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, save);
            // The round trip goes through a string, so nothing touches disk, and the board travels
            // in its jagged Sections form.
            SaveGame read = (SaveGame)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(board, RectangleFunctions.RectTo2DRect(read.Sections[0]));
            Assert.Equal(new Vector4(2, 1, 0, 1), read.positions[0]);
            Assert.Equal(PlayerIndex.Two, read.playerIndices[0]);
            Assert.Equal("", read.playerNames[0]);
            Assert.Equal(new[] { 5, 3, 1, 125 }, new[] { read.puzzleID, read.subDivisions, read.players, read.time });
            Assert.Equal(save.screenshot, read.screenshot);
            Assert.Equal(save.saved, read.saved);
        }
    }
}
