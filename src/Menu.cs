/*
 * Builds and runs a game's menu screen: a tree of menu items shown one level at a time, plus a
 * save browser, an options screen and a credits list. Menu items are `MenuItem` nodes held on a
 * stack, and both drawing and input always work on the top of that stack. `Update` reads up to
 * four pads (or the keyboard), moves the selection and carries out the chosen action. Puzzle
 * loading, unpausing, running a loaded save and taking screenshots go out through events, so their
 * handlers must be subscribed before those actions fire. `gameState` switches between normal
 * navigation (0), a modal message that waits for A (1), and waiting for a screenshot before
 * writing a save (2).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace Puzzlix
{
    /// <summary>
    /// Menu screen built on `PuzzleTemplate`, which supplies the sprite batch, viewport, content
    /// manager and the `setStates`/`oldState` pad-edge fields used here.
    /// </summary>
    class Menu : PuzzleTemplate
    {
        /// <summary>
        /// Number of puzzle textures, loaded as puzzle1 to puzzle14, and the number of rows in each
        /// difficulty's puzzle list; a row's index plus one is the puzzle ID passed on.
        /// </summary>
        private const int puzzleCount = 14;
        /// <summary>
        /// What choosing a row does. The action of the first row in the top menu also tells `Draw`
        /// and `Update` which screen is shown: `Credits` for credits, `ToggleMusic` for options,
        /// `LoadSaved` for the save browser, and `Start` versus `Unpause` on main for whether a
        /// game is in progress.
        /// </summary>
        private enum MenuAction
        {
            None,
            NewPuzzle,
            Purchase,
            Unpause,
            Start,
            Exit,
            Easy,
            Intermediate,
            Hard,
            Ultra,
            LoadPuzzle,
            LoadSaved,
            Save,
            Options,
            ToggleMusic,
            ToggleSFX,
            Credits,
            Back
        }

        /// <summary>
        /// One node of the menu tree. Its `subitems` are the rows shown when it is on top of the
        /// stack, and its `selItem` is the highlighted row's index into those rows.
        /// </summary>
        private class MenuItem
        {
            public string Text;
            /// <summary>
            /// Index into `subitems` of the highlighted row. It is kept per node, so going back to
            /// a parent shows the row that was chosen there.
            /// </summary>
            public int selItem;
            public MenuAction action;
            public List<MenuItem> subitems;
            public MenuItem(string text)
            {
                subitems = new List<MenuItem>();
                action = MenuAction.None;
                Text = text;
            }
            public MenuItem(string text, MenuAction menuAction)
            {
                subitems = new List<MenuItem>();
                Text = text;
                action = menuAction;
            }
        }

        /// <summary>
        /// `fselected` draws the highlighted row and `fnormal` draws the others; `ysep` is sized so
        /// that either font fits in a row.
        /// </summary>
        SpriteFont fnormal;
        SpriteFont fselected;

        private SpriteFont smallFont;

        MenuItem main;
        /// <summary>
        /// Path from the root to the menu now shown. `Peek()` is the visible menu, entering a
        /// submenu pushes it, and going back pops; `main` stays at the bottom, so several methods
        /// unwind until `Peek()` is `main`.
        /// </summary>
        Stack<MenuItem> currentMenu;

        /// <summary>
        /// Puzzle textures in the same order as the puzzle rows, so the highlighted row's index
        /// picks the preview image.
        /// </summary>
        List<Texture2D> puzzles;

        /// <summary>
        /// 0 is normal navigation, 1 shows `gameMessage` until A is released, and 2 waits for a
        /// screenshot and then writes the pending save.
        /// </summary>
        int gameState = 0;
        /// <summary>
        /// Height of one menu row: the taller line height of the two menu fonts. Every row advances
        /// by this value plus 5 pixels.
        /// </summary>
        int ysep;
        /// <summary>
        /// Width of "Puzzle 999" in the large font. The puzzle preview is placed this far from the
        /// centre, clear of the row text.
        /// </summary>
        int bigw;
        /// <summary>
        /// Start of the current 150 ms repeat window, used to pace selection changes while a stick
        /// or d-pad is held.
        /// </summary>
        DateTime last;
        private event LoadPuzzle loadPuzzleHandler;
        /// <summary>
        /// Subscribers are combined into `loadPuzzleHandler`, which is invoked directly and must
        /// have a subscriber when a puzzle is chosen.
        /// </summary>
        public event LoadPuzzle LoadPuzzle
        {
            add { loadPuzzleHandler = (LoadPuzzle)Delegate.Combine(loadPuzzleHandler, value); }
            remove { loadPuzzleHandler = (LoadPuzzle)Delegate.Remove(loadPuzzleHandler, value); }
        }
        /// <summary>
        /// Starts a new puzzle with the given ID (a row index plus one). It turns the chosen
        /// difficulty into a grid size, returns the menu to main, and switches main into its
        /// in-game form with "Resume" and "New Puzzle" rows. The puzzle object returned by the
        /// handler is kept for saving.
        /// </summary>
        private void DoLoadPuzzle(int ID)
        {
            int subDivisions;
            // Maps difficulty to pieces per side: Easy 3, Medium 4, Hard 5, Ultra 6. A difficulty
            // never chosen falls back to 3.
            switch (difficulty)
            {
                case MenuAction.Easy:
                    subDivisions = 3;
                    break;
                case MenuAction.Intermediate:
                    subDivisions = 4;
                    break;
                case MenuAction.Hard:
                    subDivisions = 5;
                    break;
                case MenuAction.Ultra:
                    subDivisions = 6;
                    break;
                default:
                    subDivisions = 3;
                    break;
            }
            MediaPlayer.Stop();
            // Unwinds to the root so that, when the game is later paused, the menu opens on main
            // and not on the puzzle list.
            while (currentMenu.Peek() != main)
                currentMenu.Pop();
            // The first main row is reused. Its `Unpause` action is what `Draw` and the B and
            // Start handlers test to know that a game is paused.
            main.subitems[0].Text = "Resume";
            main.subitems[0].action = MenuAction.Unpause;

            // "New Puzzle" goes just before the last row, Exit, so it sits second from last.
            // Checking that slot's text stops a second copy when a later puzzle or save is loaded.
            if (!main.subitems[main.subitems.Count - 2].Text.Equals("New Puzzle"))
            {
                main.subitems.Insert(main.subitems.Count - 1, new MenuItem("New Puzzle"));

                main.subitems[main.subitems.Count - 2].subitems.Add(new MenuItem("Confirm", MenuAction.NewPuzzle));
                main.subitems[main.subitems.Count - 2].subitems.Add(new MenuItem("Cancel", MenuAction.Back));
            }
            main.selItem = 0;
            // The grid size from the switch is passed with the ID. The returned puzzle is what
            // `MenuAction.Save` later asks for a save.
            currentPuzzle = loadPuzzleHandler(ID, subDivisions);
            
        }
        private event NewPuzzle newPuzzleHandler;
        public event NewPuzzle NewPuzzle
        {
            add { newPuzzleHandler = (NewPuzzle)Delegate.Combine(newPuzzleHandler, value); }
            remove { newPuzzleHandler = (NewPuzzle)Delegate.Remove(newPuzzleHandler, value); }
        }
        /// <summary>
        /// Ends the current game through `newPuzzleHandler` and puts main back into its pre-game
        /// form. It expects "New Puzzle" to be the second-from-last row, which holds while that row
        /// exists, because its Confirm row is how this method is reached.
        /// </summary>
        public void NewLevel()
        {
            newPuzzleHandler();
            // Removes the "New Puzzle" row that `DoLoadPuzzle` or loading a save inserted before
            // Exit.
            main.subitems.RemoveAt(main.subitems.Count - 2);

            main.subitems[0].Text = "Start Game";
            main.subitems[0].action = MenuAction.Start;
            main.selItem = 0;
            while (currentMenu.Peek() != main)
                currentMenu.Pop();
            // Clearing the flag lets `Update` start the menu music again on its next pass.
            musicStarting = false;
        }

        private event Unpause unpauseHandler;
        public event Unpause Unpause
        {
            add { unpauseHandler = (Unpause)Delegate.Combine(unpauseHandler, value); }
            remove { unpauseHandler = (Unpause)Delegate.Remove(unpauseHandler, value); }
        }
        /// <summary>
        /// Stops the menu music before the game takes over, then hands control back through
        /// `unpauseHandler`, which must have a subscriber.
        /// </summary>
        public void UnpauseGame()
        {
            MediaPlayer.Stop();
            unpauseHandler();
        }

        /// <summary>
        /// Prepares the menu to be shown over a paused game: the stack is back at main, the music
        /// is off and free to be restarted by `Update`, and pad history is dropped.
        /// </summary>
        public void Paused()
        {
            while (currentMenu.Peek() != main)
                currentMenu.Pop();
            MediaPlayer.Stop();
            musicStarting=false;
            // With this cleared, the next `Update` copies the current pad state into `oldState`
            // first, so a button held while pausing is not read as a release on the menu's first
            // frame.
            setStates = false;
        }

        private event RunPuzzle runPuzzleHandler;
        public event RunPuzzle RunPuzzle
        {
            add { runPuzzleHandler = (RunPuzzle)Delegate.Combine(runPuzzleHandler, value); }
            remove { runPuzzleHandler = (RunPuzzle)Delegate.Remove(runPuzzleHandler, value); }
        }

        private event TakeScreenshot screenieHandler;
        public event TakeScreenshot Screenie
        {
            add { screenieHandler = (TakeScreenshot)Delegate.Combine(screenieHandler, value); }
            remove { screenieHandler = (TakeScreenshot)Delegate.Remove(screenieHandler, value); }
        }

        /// <summary>
        /// True from the moment `Play` is called until `MediaPlayer` reports `Playing`. It stops
        /// `Update` from calling `Play` again in the frames in between.
        /// </summary>
        bool musicStarting;

        /// <summary>
        /// Modal notice. Whoever sets it visible also sets `gameState` to 1, and state 1 hides it
        /// again on an A release.
        /// </summary>
        Message gameMessage;

        /// <summary>
        /// Puzzle set by `DoLoadPuzzle` or by loading a save. It is asked for save data only when
        /// main's first row is no longer `Start`.
        /// </summary>
        private SlidePuzzle currentPuzzle;
        private SaveGame save;

        IServiceProvider services;

        /// <summary>
        /// Loads the fonts and textures, measures the row layout, builds the whole menu tree,
        /// creates the audio objects, and starts the menu music when the settings allow and the
        /// game has control of media playback.
        /// </summary>
        public Menu(SpriteBatch spriteBatch, Rectangle viewport, IServiceProvider services)
            :base(spriteBatch,viewport,services)
        {
            content.RootDirectory = "Content";

            fselected = content.Load<SpriteFont>(@"Fonts\Ravie35");
            // `ysep` starts at 0, so after both checks it holds the taller of the two fonts' line
            // heights.
            if (fselected.MeasureString("|").Y > ysep)
                ysep = (int)fselected.MeasureString("|").Y;
            // Measured in the larger font with a three-digit number, so it is at least as wide as
            // any "Puzzle N" row with up to three digits.
            bigw = (int)fselected.MeasureString("Puzzle 999").X;
            fnormal = content.Load<SpriteFont>(@"Fonts\Ravie24");
            if (fnormal.MeasureString("|").Y > ysep)
                ysep = (int)fnormal.MeasureString("|").Y;
            smallFont = content.Load<SpriteFont>(@"Fonts\ComicSansMS");

            buttons = content.Load<Texture2D>(@"Textures\Buttons");
            fslogo = content.Load<Texture2D>(@"Textures\fslogo");

            screenies = new List<Texture2D>();


            // Root node. Its own text is never drawn, only its rows.
            main = new MenuItem("");
            main.selItem = 0;
            last = DateTime.Now;

            gameState = 0;

            main.subitems.Add(new MenuItem("Start Game", MenuAction.Start));
            main.subitems[0].subitems.Add(new MenuItem("Easy", MenuAction.Easy));
            main.subitems[0].subitems.Add(new MenuItem("Medium", MenuAction.Intermediate));
            main.subitems[0].subitems.Add(new MenuItem("Hard", MenuAction.Hard));
            main.subitems[0].subitems.Add(new MenuItem("Ultra", MenuAction.Ultra));

            puzzles = new List<Texture2D>();
            {        
                // Each of the four difficulty rows gets its own list of 14 puzzle rows, all
                // `LoadPuzzle`. Row i-1 is puzzle i, which lines up with `puzzles[i-1]`.
                for (int i = 1; i <= puzzleCount; i++)
                {
                    puzzles.Add(content.Load<Texture2D>(@"Slide\Textures\puzzle" + i.ToString()));
                    for (int j = 0; j < 4; j++)
                        main.subitems[0].subitems[j].subitems.Add(new MenuItem("Puzzle " + i.ToString(), MenuAction.LoadPuzzle));
                }
            }
            // The purchase row is placed at index 1, right after Start Game. `Update` removes it
            // from that index once the game is no longer in trial mode.
            if (Guide.IsTrialMode)
                main.subitems.Add(new MenuItem("Purchase Game", MenuAction.Purchase));
            main.subitems.Add(new MenuItem("Load Game", MenuAction.LoadSaved));
            // The single child gives the pushed menu a first row whose action is `LoadSaved`,
            // which makes `Draw` and `Update` treat that menu as the save browser. The row's text
            // itself is not drawn.
            main.subitems.Last().subitems.Add(new MenuItem("Er", MenuAction.LoadSaved));
            main.subitems.Add(new MenuItem("Save Game", MenuAction.Save));
            // The action Options opens the submenu only once settings exist, as its rows show them.
            main.subitems.Add(new MenuItem("Options + Controls", MenuAction.Options));
            main.subitems.Last().subitems.Add(new MenuItem("Music:  On", MenuAction.ToggleMusic));
            main.subitems.Last().subitems.Add(new MenuItem("Sounds: On", MenuAction.ToggleSFX));
            // The options menu has seven rows: the two toggles, a blank, and four empty rows.
            // `Draw` overlays the control images on the blank space, and navigation there is
            // limited to the first two rows.
            main.subitems.Last().subitems.Add(new MenuItem(" ", MenuAction.None));
            // These empty rows pad the options list so its row layout leaves room for the control
            // images drawn by `Draw`.
            for (int i = 0; i < 4; i++)
                main.subitems.Last().subitems.Add(new MenuItem("", MenuAction.None));
            // Every credits row has the `Credits` action. `Draw` colours these rows by alternating
            // index and draws an image in place of row 1, and A does nothing while this list is on
            // top.
            main.subitems.Add(new MenuItem("Credits", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("Game & Gameplay:", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("Calsara-Studios.com", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("Other Puzzles:", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("'Squirrel'", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("Music", MenuAction.Credits));
            main.subitems.Last().subitems.Add(new MenuItem("http://www.composer.example/", MenuAction.Credits));
            // Exit stays the last main row; the "New Puzzle" and purchase rows are placed relative
            // to it and to Start Game.
            main.subitems.Add(new MenuItem("Exit"));
            main.subitems.Last().subitems.Add(new MenuItem("Confirm Exit", MenuAction.Exit));
            main.subitems.Last().subitems.Add(new MenuItem("Cancel", MenuAction.Back));

            currentMenu = new Stack<MenuItem>();

            // The stack is never popped below this root.
            currentMenu.Push(main);

            if (audioEngine == null)
                audioEngine = new AudioEngine(@"Content\Music\GameAudio.xgs");

            if (waveBank == null)
                waveBank = new WaveBank(audioEngine, @"Content\Music\Waves.xwb");

            if (soundBank == null)
                soundBank = new SoundBank(audioEngine, @"Content\Music\Sounds.xsb");

            menuMusic = content.Load<Song>(@"Music\AloneInDark");

            // Settings may be null at this point. The music then waits for `Update`, which starts
            // it once the settings allow.
            if (SharedData.settings != null && SharedData.settings.PlayMusic && MediaPlayer.GameHasControl)
            {
                MediaPlayer.Play(menuMusic);
                musicStarting = true;
            }
            else
            {
                musicStarting = false;
            }
            MediaPlayer.IsRepeating = true;
            
            gameMessage = new Message(content.Load<Texture2D>(@"Textures\Notice"), smallFont, "");
            gameMessage.messageText = "";
            gameMessage.isVisible = false;
            this.services = services;
        }

        /// <summary>
        /// Index into `saveGames` and `screenies` for the save shown in the browser. It wraps at
        /// both ends, and B resets it to 0.
        /// </summary>
        int savePointer;
        /// <summary>
        /// Saves ordered newest first, with `screenies` as a parallel list of textures at the same
        /// indexes. Null means not loaded yet, or no saves, and `Update` reloads it while the
        /// settings list is non-empty.
        /// </summary>
        List<SaveGame> saveGames;
        List<Texture2D> screenies;
        /// <summary>
        /// Last difficulty row chosen. It is set just before the puzzle list is entered and read
        /// for the grid size and the high-score column.
        /// </summary>
        MenuAction difficulty;
        Texture2D buttons, fslogo;

        Song menuMusic;

        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank soundBank;

        /// <summary>
        /// Draws the save at `savePointer`: its screenshot at 1.5x, centred 75 pixels below the
        /// title-safe top, the saved time just above it, and then any player names below it. It
        /// draws nothing while no saves are loaded.
        /// </summary>
        private void DrawLoad()
        {
            if (saveGames == null)
                return;
            float x, y, yoffset;
            bool namesShown = false;
            yoffset = 0;
            x = (viewport.Width * 0.5f);
            y = SharedData.dev.Viewport.TitleSafeArea.Y + 75;
            SaveGame savedGame = saveGames[savePointer];
            Vector2 textSize;
            Texture2D screenshot = screenies[savePointer];
            // Scaling example: a 200x150 screenshot is drawn 300x225. Then x is moved left by half
            // that width and shifted by the viewport origin to centre it.
            Rectangle screenieSize = new Rectangle(0, 0, (int)(screenshot.Width * 1.5f), (int)(screenshot.Height * 1.5f));
            textSize = smallFont.MeasureString(savedGame.saved.ToString("dd/MMM/yyyy h:mm tt"));
            x -= screenieSize.Width / 2f;
            x += viewport.X;

            spriteBatch.Draw(screenshot, new Rectangle((int)x, (int)y, screenieSize.Width, screenieSize.Height), Color.White);
            spriteBatch.DrawString(smallFont, savedGame.saved.ToString("dd/MMM/yyyy h:mm tt"), new Vector2(viewport.X + (viewport.Width - textSize.X) / 2, y - textSize.Y - 5), Color.White);
            y += screenieSize.Height;

            // Only named players are listed. `yoffset` grows before each name is drawn, so the
            // first name lands one line below the screenshot and leaves that first line for the
            // "Players:" heading.
            for (int i = 0; i < savedGame.players; i++)
            {
                if (savedGame.playerNames[i] != "")
                {
                    namesShown = true;
                    textSize = smallFont.MeasureString(savedGame.playerNames[i]);
                    yoffset += textSize.Y;
                    spriteBatch.DrawString(smallFont, savedGame.playerNames[i], new Vector2(viewport.X + (viewport.Width - textSize.X) / 2, y+yoffset), Color.White);
                }
            }
            // The heading is drawn only if at least one name was drawn, in the line that the name
            // loop left free.
            if (namesShown)
            {
                textSize = smallFont.MeasureString("Players:");
                spriteBatch.DrawString(smallFont, "Players:", new Vector2(viewport.X + (viewport.Width - textSize.X) / 2, y), Color.White);
            }
        }

        /// <summary>
        /// Draws the button hints for the current screen, then that screen's content, then the
        /// puzzle preview and any visible message on top. Which screen is shown is read from the
        /// action of the top menu's first row.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            int yLoc = 0;
            // Hints are drawn along the bottom edge of the title-safe area. The credits screen
            // gets no left-hand hints, and the save browser and options screens get their own
            // second hint in place of the usual one.
            if (currentMenu.Peek().subitems[0].action != MenuAction.Credits)
            {

                spriteBatch.Draw(buttons, new Vector2(SharedData.dev.Viewport.TitleSafeArea.X, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(0, 0, 36, 30), Color.White);
            }
            if (currentMenu.Peek().subitems[0].action != MenuAction.LoadSaved && currentMenu.Peek().subitems[0].action != MenuAction.Credits && currentMenu.Peek().subitems[0].action != MenuAction.ToggleMusic)
                spriteBatch.Draw(buttons, new Vector2(SharedData.dev.Viewport.TitleSafeArea.X + 30, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(37, 0, 62, 30), Color.White);
            else if (currentMenu.Peek().subitems[0].action == MenuAction.ToggleMusic)
                spriteBatch.Draw(buttons, new Vector2(SharedData.dev.Viewport.TitleSafeArea.X + 30, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(100, 61, 60, 30), Color.White);
            else if (currentMenu.Peek().subitems[0].action == MenuAction.LoadSaved)
            {
                spriteBatch.Draw(buttons, new Vector2(SharedData.dev.Viewport.TitleSafeArea.X + 30, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(100, 0, 44, 30), Color.White);
                float xloc = (viewport.Width / 2f) + viewport.X;
                xloc -=50;
                spriteBatch.Draw(buttons, new Vector2(xloc, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(0, 61, 36, 30), Color.White);
                xloc+=36;
                spriteBatch.Draw(buttons, new Vector2(xloc, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(37, 61, 63, 30), Color.White);
                if (screenies.Count > 1)
                {
                    xloc = (viewport.Width / 2f) + viewport.X;
                    xloc -= 92;
                    spriteBatch.Draw(buttons, new Vector2(xloc, SharedData.dev.Viewport.TitleSafeArea.Y), new Rectangle(0, 151, 184, 30), Color.White);
                }
            }

            // Options screen: five image strips from the button sheet, stacked 60 pixels apart and
            // each drawn at twice its source height, starting 80 pixels above the viewport centre.
            if (currentMenu.Peek().subitems[0].action == MenuAction.ToggleMusic)
            {
                float ylocation = viewport.Height / 2f;
                ylocation += viewport.Y;
                ylocation -= 80;
                float xlocation = viewport.Width / 2f;
                xlocation += viewport.X;
                xlocation -= 150;
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation, (int)ylocation, 300, 60), new Rectangle(0, 181, 150, 30), Color.White);
                xlocation += 150;
                xlocation -= 86;
                ylocation += 60;
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation, (int)ylocation, 72, 60), new Rectangle(0, 0, 36, 30), Color.White);
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation + 72, (int)ylocation, 100, 60), new Rectangle(145, 0, 50, 30), Color.White);
                xlocation += 86;
                xlocation -= 110;
                ylocation += 60;
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation, (int)ylocation, 72, 60), new Rectangle(0, 90, 36, 30), Color.White);
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation + 72, (int)ylocation, 148, 60), new Rectangle(37, 90, 74, 30), Color.White);
                xlocation += 110;
                xlocation -= 166;
                ylocation += 60;
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation, (int)ylocation, 72, 60), new Rectangle(0, 60, 36, 30), Color.White);
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation + 72, (int)ylocation, 260, 60), new Rectangle(100, 120, 130, 30), Color.White);
                xlocation += 166;
                xlocation -= 90;
                ylocation += 60;
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation, (int)ylocation, 72, 60), new Rectangle(0, 120, 36, 30), Color.White);
                spriteBatch.Draw(buttons, new Rectangle((int)xlocation + 72, (int)ylocation, 108, 60), new Rectangle(37, 120, 55, 30), Color.White);
            }
            // A paused game on main gets one right-hand hint; any submenu gets a different one.
            // Main before a game starts gets neither.
            if (currentMenu.Peek() == main && main.subitems[0].action == MenuAction.Unpause)
            {
                float locx = SharedData.dev.Viewport.TitleSafeArea.Right - 101;
                spriteBatch.Draw(buttons, new Vector2(locx, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(100, 31, 65, 30), Color.White);
            }
            else if (currentMenu.Peek() != main)
            {
                float locx = SharedData.dev.Viewport.TitleSafeArea.Right - 81;
                spriteBatch.Draw(buttons, new Vector2(locx, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(37, 31, 40, 30), Color.White);

            }

            // The far-right hint shows wherever B does something: in any submenu, where it goes
            // back, and on a paused main, where it resumes.
            if (currentMenu.Peek() != main || main.subitems[0].action == MenuAction.Unpause)
                spriteBatch.Draw(buttons, new Vector2(SharedData.dev.Viewport.TitleSafeArea.Right - 36, SharedData.dev.Viewport.TitleSafeArea.Bottom - 30), new Rectangle(0, 31, 36, 30), Color.White);

            // Menus of up to eight rows are drawn whole and centred. Longer ones, the puzzle
            // lists, show a seven-row window around the selection that wraps around the ends.
            if (currentMenu.Peek().subitems[0].action == MenuAction.LoadSaved)
                DrawLoad();

            else if (currentMenu.Peek().subitems.Count <= 8)
            {
                // Block height is rows times `ysep` plus the 5-pixel gaps, less 5. With 4 rows and
                // `ysep` 40 that is 160+15-5 = 170, and a 720-pixel-tall viewport then starts the
                // block at Y+275.
                yLoc = ((currentMenu.Peek().subitems.Count) * ysep) + (5 * (currentMenu.Peek().subitems.Count - 1));
                yLoc -= 5;
                yLoc = viewport.Y + (viewport.Height - yLoc) / 2;
                DrawMenu(0, currentMenu.Peek().subitems.Count - 1, yLoc);
            }
            else
            {
                // A fixed seven-row block: seven rows plus six 5-pixel gaps is 7*ysep+30, centred
                // the same way.
                yLoc = (7 * ysep) + (30);
                yLoc = viewport.Y + (viewport.Height - yLoc) / 2;
                // The window runs from three rows above the selection to three below. Part of it
                // that falls off either end is taken from the other end.
                int startI = currentMenu.Peek().selItem - 3;
                int endI = currentMenu.Peek().selItem + 3;
                if (startI < 0)
                {
                    // When the window starts above row 0, the missing rows come from the end. For
                    // example, with 14 rows and row 1 selected, rows 12-13 are drawn first and
                    // then rows 0-4. `DrawMenu` returns the next y, so the pieces stack.
                    yLoc = DrawMenu(currentMenu.Peek().subitems.Count + startI, currentMenu.Peek().subitems.Count - 1, yLoc);
                    startI = 0;
                }
                if (endI >= 0)
                {
                    if (endI < currentMenu.Peek().subitems.Count)
                    {
                        yLoc = DrawMenu(startI, endI, yLoc);
                    }
                    else
                    {
                        yLoc = DrawMenu(startI, currentMenu.Peek().subitems.Count - 1, yLoc);
                        endI -= currentMenu.Peek().subitems.Count;
                        yLoc = DrawMenu(0, endI, yLoc);
                    }
                }
            }
            // The preview shows whenever the highlighted row is a puzzle row, so it follows the
            // selection through the list.
            if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].action == MenuAction.LoadPuzzle)
                DrawPuzzlePreview();
            
            if (gameMessage.isVisible)
                gameMessage.Draw(spriteBatch, viewport);
            
        }

        /// <summary>
        /// Draws a 150x150 square preview of the highlighted puzzle to the right of the list and,
        /// when settings hold a record for that puzzle and difficulty, the fastest gamer and time
        /// to the left of centre.
        /// </summary>
        private void DrawPuzzlePreview()
        {
            int x, y, xOffset, yOffset, size;
            Texture2D puzzle;
            HighScore current;
            int difficultyIndex = 0;
            switch (difficulty)
            {
                case MenuAction.Easy:
                    difficultyIndex = 0;
                    break;
                case MenuAction.Intermediate:
                    difficultyIndex = 1;
                    break;
                case MenuAction.Hard:
                    difficultyIndex = 2;
                    break;
                case MenuAction.Ultra:
                    difficultyIndex = 3;
                    break;
            }

            // The highlighted row's index also indexes `puzzles`, because both were built in the
            // same loop.
            puzzle = puzzles[currentMenu.Peek().selItem];

            // Crops the centre square of the texture. An 800x600 image gives size 600 and x 100; a
            // 600x800 one gives size 600 and y 100.
            size = puzzle.Width;
            x = 0;
            y = 0;
            
            // Set our width and heights
            if (puzzle.Height < size)
            {
                size = puzzle.Height;
                x = (puzzle.Width - size) / 2;
            }
            else
            {
                if (puzzle.Height > size)
                {
                    y = (puzzle.Height - size) / 2;
                }
            }
            // Half of `bigw` to the right of centre, which is where the highlighted row's text
            // ends at most.
            xOffset = viewport.X + (viewport.Width + bigw) / 2;
            yOffset = viewport.Y + (viewport.Height - 150) / 2;
            spriteBatch.Draw(
					puzzle,
					new Rectangle(xOffset, yOffset, 150, 150),
					new Rectangle(x, y, size, size),
					Color.White);
            if (SharedData.settings != null)
            {
                // High scores are keyed by puzzle ID (row index plus one) and a difficulty column
                // of 0-3. A difficulty never chosen leaves the column at 0.
                current = SharedData.settings.GetHighScore(currentMenu.Peek().selItem + 1, difficultyIndex);
                if (current != null)
                {
                    xOffset = viewport.X + viewport.Width / 2;
                    xOffset -= bigw;
                    spriteBatch.DrawString(smallFont, "Fastest Gamer:", new Vector2(xOffset, yOffset), Color.White);
                    yOffset += 25;
                    spriteBatch.DrawString(smallFont, current.GamerTag, new Vector2(xOffset, yOffset), Color.White);
                    yOffset += 35;
                    spriteBatch.DrawString(smallFont, "Time:", new Vector2(xOffset, yOffset), Color.White);
                    yOffset += 25;
                    // The stored time is whole seconds. For example, 125 becomes 2 minutes and 5
                    // seconds and is shown as "2:05".
                    int minutes = current.time / 60;
                    int seconds = current.time % 60;
                    spriteBatch.DrawString(smallFont, minutes.ToString() + ":" + seconds.ToString("00"), new Vector2(xOffset, yOffset), Color.White);
                }
            }
        }

        /// <summary>
        /// Draws rows `startI` to `endI` of the top menu, centred, one per `ysep`+5 pixels from
        /// `startY`, and returns the y where the next row would go so that `Draw` can chain calls
        /// for a wrapped window. The toggle rows' text is rebuilt from the settings on each call.
        /// </summary>
        private int DrawMenu(int startI, int endI, int startY)
        {
            Color menuColour;
            Vector2 textSize;
            int offset = startY;
            for (int i = startI; i <= endI; i++)
            {
                // In trial mode, save, load and every puzzle row from index 3 on are greyed, which
                // matches the rows that `Update` refuses with a trial message.
                if (Guide.IsTrialMode)
                {
                    if (currentMenu.Peek().subitems[i].action == MenuAction.Save || currentMenu.Peek().subitems[i].action == MenuAction.LoadSaved || (currentMenu.Peek().subitems[i].action == MenuAction.LoadPuzzle && i >= 3))
                        menuColour = Color.Gray;
                    else
                        menuColour = Color.White;
                }
                else
                    menuColour = Color.White;
                // Credits colour by position instead: even rows are sky blue and odd rows white.
                // Nothing is drawn as highlighted there.
                if (currentMenu.Peek().subitems[0].action == MenuAction.Credits)
                {
                    if (i % 2 == 0)
                        menuColour = Color.SkyBlue;
                    else
                        menuColour = Color.White;
                }
                // Reads `SharedData.settings` without a null check. These rows are only reached
                // through the options menu, which `Update` refuses to open while the settings are
                // null.
                if (currentMenu.Peek().subitems[i].action == MenuAction.ToggleMusic)
                    currentMenu.Peek().subitems[i].Text = "Music:  " + (SharedData.settings.PlayMusic ? "On" : "Off");
                else if (currentMenu.Peek().subitems[i].action == MenuAction.ToggleSFX)
                    currentMenu.Peek().subitems[i].Text = "Sounds: " + (SharedData.settings.PlaySound ? "On" : "Off");

                // The highlighted row uses the larger font. On credits, row 1 is replaced by the
                // logo image, raised 15 pixels to fit its 60-pixel height.
                if (i == currentMenu.Peek().selItem && currentMenu.Peek().subitems[0].action != MenuAction.Credits)
                {
                    textSize = fselected.MeasureString((currentMenu.Peek().subitems[i].Text));
                    spriteBatch.DrawString(fselected, (currentMenu.Peek().subitems[i].Text), new Vector2(viewport.X + (viewport.Width - textSize.X) / 2, offset), menuColour);
                }
                else if (i == 1 && currentMenu.Peek().subitems[0].action == MenuAction.Credits)
                {
                    spriteBatch.Draw(fslogo, new Rectangle(viewport.X + (viewport.Width - 461)/2, offset - 15, 461, 60), Color.White);
                }
                else
                {
                    textSize = fnormal.MeasureString((currentMenu.Peek().subitems[i].Text));
                    spriteBatch.DrawString(fnormal, (currentMenu.Peek().subitems[i].Text), new Vector2(viewport.X + (viewport.Width - textSize.X) / 2, offset), menuColour);

                }
                // Each row advances by the same step whatever font it used, so the height computed
                // in `Draw` matches.
                offset += ysep + 5;
            }
            return offset;
        }

        /// <summary>
        /// Runs one menu frame. It reads input, drops the purchase row once the game is bought,
        /// loads the saves on demand, keeps the menu music in line with the settings, and then acts
        /// on input for the current `gameState` unless the system guide is showing. The pad state
        /// is saved at the end for next frame's release checks.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            GamePadState2[] state = new GamePadState2[4];

            for (int i = 0; i < 4; i++)
            {
                state[i] = new GamePadState2(GamePad.GetState(SharedData.IntToPlayerIndex(i)));
            }
            // In keyboard-only mode slot 0 holds the keyboard state, and only that slot is read in
            // state 0.
            if (SharedData.keyboardOnly)
                state[0] = SharedData.keyboardState;

            // On the first frame after construction or `Paused`, the previous state is set equal
            // to the current one, so no button counts as released on that frame.
            if (!setStates)
            {
                for (int i = 0; i < 4; i++)
                {
                    oldState[i] = state[i].Duplicate();
                }
                setStates = true;
            }

            // `ts` is measured before `last` is reset, so the frame that resets it still sees at
            // least 150 ms and may move the selection. A held stick thus moves about once per 150
            // ms.
            TimeSpan ts = DateTime.Now - last;
            if (ts.TotalMilliseconds >= 150)
                last = DateTime.Now;

            // After a purchase the row at index 1 is dropped. Moving `selItem` back keeps the same
            // row highlighted whenever it was below the removed one.
            if (!Guide.IsTrialMode)
            {
                if (main.subitems[1].action == MenuAction.Purchase)
                {
                    main.subitems.RemoveAt(1);
                    if (main.selItem >= 1)
                        main.selItem--;
                }
            }
            // Saves are read only while the cache is empty and the settings list names at least
            // one file. After a save or a deletion that empties the cache, this block reloads from
            // disk.
            if (saveGames == null)
            {
                if (SharedData.settings != null)
                {
                    if (SharedData.settings.Saves.Count > 0)
                    {
                        StorageContainer container = SharedData.gameSettings.OpenContainer("Puzzlix");
                        XmlSerializer serializer = new XmlSerializer(typeof(SaveGame));
                        saveGames = new List<SaveGame>();
                        screenies.Clear();
                        // Walks the settings list from its end so that the newest file ends up
                        // first in `saveGames`. Removing a failed entry at i during this backward
                        // walk leaves the entries still to be read in place.
                        for (int i = SharedData.settings.Saves.Count - 1; i >= 0; i--)
                        {
                            string filename = SharedData.settings.Saves[i];
                            FileStream stream = null;
                            // A file that is gone, fails to deserialize or holds no screenshot is
                            // skipped, and dropped from the settings' list so that list stays in
                            // step with saveGames. Reading then goes on with the other saves.
                            try
                            {
                                stream = File.OpenRead(Path.Combine(container.Path, filename));
                                SaveGame currentsave = (SaveGame)serializer.Deserialize(stream);
                                screenies.Add(SharedData.StringToTexture(currentsave.screenshot));
                                saveGames.Add(currentsave);
                            }
                            catch
                            {
                                SharedData.settings.Saves.RemoveAt(i);
                            }
                            if (stream != null)
                            {
                                stream.Close();
                                stream.Dispose();
                            }
                        }
                        container.Dispose();
                        // With no save left, the cache stays cleared, as after deleting the last.
                        if (saveGames.Count == 0)
                            saveGames = null;
                    }
                }
            }
            // Set on each frame, so menu music plays at 0.4 whatever volume another screen left.
            MediaPlayer.Volume = 0.4f;
            // Starts the music only when it is wanted, not already started, not playing, and the
            // game has control of playback. Once `MediaPlayer` reports `Playing`, the flag is
            // cleared and the music is stopped if the setting has been turned off.
            if (!musicStarting && SharedData.settings != null && SharedData.settings.PlayMusic && MediaPlayer.State != MediaState.Playing && MediaPlayer.GameHasControl)
            {
                MediaPlayer.Play(menuMusic);
                musicStarting = true;
            }
            else if (MediaPlayer.State == MediaState.Playing)
            {
                musicStarting = false;
                if (SharedData.settings != null && !SharedData.settings.PlayMusic)
                {
                    MediaPlayer.Stop();
                }
            }
            // While the system guide is open, menu input and the save writer both wait; the pad
            // state is still copied below.
            if (!Guide.IsVisible)
            {
                switch (gameState)
                {
                    case 0:
                        // Every connected pad can drive the menu, and several pads may act in the
                        // same frame. In keyboard-only mode just slot 0 is read and the connection
                        // check is skipped.
                        for (int i = 0; i < (SharedData.keyboardOnly ? 1 : 4); i++)
                        {
                            if (GamePad.GetCapabilities(SharedData.IntToPlayerIndex(i)).IsConnected || SharedData.keyboardOnly)
                            {
                                // Up and down, the triggers and A on rows apply only to ordinary
                                // menus. The save browser has its own controls below, and credits
                                // respond only to B and Start.
                                if (currentMenu.Peek().subitems[0].action != MenuAction.LoadSaved && currentMenu.Peek().subitems[0].action != MenuAction.Credits)
                                {
                                    // Up lowers `selItem` and down raises it. The result may reach
                                    // -1 or the row count, which the wrap step below corrects.
                                    if ((state[i].ThumbSticks.Left.Y >  0.1 || state[i].DPad.Up == ButtonState.Pressed) && ts.TotalMilliseconds >= 150)
                                    {
                                        currentMenu.Peek().selItem--;
                                        if (SharedData.settings != null && SharedData.settings.PlaySound)
                                            soundBank.PlayCue("MenuBlip");  
                                    }
                                    else if ((state[i].ThumbSticks.Left.Y < -0.1 || state[i].DPad.Down == ButtonState.Pressed) && ts.TotalMilliseconds >= 150)
                                    {
                                        currentMenu.Peek().selItem++;
                                        if (SharedData.settings != null && SharedData.settings.PlaySound)
                                            soundBank.PlayCue("MenuBlip");
                                    }
                                    else if (state[i].Triggers.Right>0.1 && currentMenu.Peek().subitems.Count>=7 && ts.TotalMilliseconds >= 150 && currentMenu.Peek().subitems[0].action != MenuAction.ToggleMusic)
                                    {
                                                // Jumps three rows on lists of seven or more rows,
                                                // except options. The loop wraps values past the
                                                // end: with 14 rows, 12 becomes 15 and then 1, while
                                                // 11 becomes 14, which the step below turns into 0.
                                                currentMenu.Peek().selItem += 3;
                                                while (currentMenu.Peek().selItem > currentMenu.Peek().subitems.Count)
                                                {
                                                    currentMenu.Peek().selItem -= currentMenu.Peek().subitems.Count;
                                                }
                                                if(SharedData.settings!=null && SharedData.settings.PlaySound)
                                                    soundBank.PlayCue("MenuBlip");
                                    }
                                    else if (state[i].Triggers.Left > 0.1 && currentMenu.Peek().subitems.Count>=7 && ts.TotalMilliseconds >= 150 && currentMenu.Peek().subitems[0].action != MenuAction.ToggleMusic)
                                    {

                                                // Jumps three rows back, adding the row count until
                                                // the index is not negative. With 14 rows, 1 becomes
                                                // -2 and then 12.
                                                currentMenu.Peek().selItem -= 3;
                                                while (currentMenu.Peek().selItem < 0)
                                                {
                                                    currentMenu.Peek().selItem += currentMenu.Peek().subitems.Count;
                                                }
                                                if (SharedData.settings != null && SharedData.settings.PlaySound)
                                                    soundBank.PlayCue("MenuBlip");
                                    }
                                    try
                                    {
                                        // Options keep the selection on its two toggle rows, with
                                        // 2 wrapping to 0 and -1 to 1. Other menus wrap -1 to the
                                        // last row and the row count to 0.
                                        if (currentMenu.Peek().subitems[0].action == MenuAction.ToggleMusic)
                                        {
                                            if (currentMenu.Peek().selItem == 2)
                                                currentMenu.Peek().selItem = 0;
                                            else if (currentMenu.Peek().selItem == -1)
                                                currentMenu.Peek().selItem = 1;
                                        }
                                        else
                                        {
                                            if (currentMenu.Peek().selItem == -1)
                                                currentMenu.Peek().selItem += currentMenu.Peek().subitems.Count;
                                            else if (currentMenu.Peek().selItem == currentMenu.Peek().subitems.Count)
                                                currentMenu.Peek().selItem -= currentMenu.Peek().subitems.Count;
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // A acts on release after being pressed in the previous frame,
                                    // so one press triggers once and a menu just pushed does not
                                    // receive the same press.
                                    if (state[i].Buttons.A == ButtonState.Released && oldState[i].Buttons.A==ButtonState.Pressed)
                                    {
                                        switch (currentMenu.Peek().subitems[currentMenu.Peek().selItem].action)
                                        {
                                            // Cancel rows pop back to the parent and reset the
                                            // left menu's selection to its first row.
                                            case MenuAction.Back:
                                                if (currentMenu.Peek() != main)
                                                {
                                                    currentMenu.Peek().selItem = 0;
                                                    currentMenu.Pop();

                                                }
                                                break;
                                            case MenuAction.Exit:
                                                EndLevel();
                                                break;
                                            case MenuAction.NewPuzzle:
                                                NewLevel();
                                                break;
                                            case MenuAction.Credits:
                                                // Inside the credits list every row carries this
                                                // action, so A does nothing there. From main it
                                                // opens the list.
                                                if (currentMenu.Peek().subitems[0].action == MenuAction.Credits)
                                                    break;
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                }
                                                break;
                                            case MenuAction.Options:
                                                if (SharedData.settings == null)
                                                {
                                                    gameMessage.messageText = "No settings file has been found.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                    break;
                                                }
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                }
                                                break;
                                            // Turning music on plays it at once and sets
                                            // `musicStarting`, so the check above does not call
                                            // `Play` again before playback starts. Either way the
                                            // setting is written out.
                                            case MenuAction.ToggleMusic:
                                                if (SharedData.settings.PlayMusic == true)
                                                {
                                                    MediaPlayer.Stop();
                                                    musicStarting = false;
                                                    SharedData.settings.PlayMusic = false;
                                                }
                                                else
                                                {
                                                    musicStarting = true;

                                                    MediaPlayer.Play(menuMusic);
                                                    SharedData.settings.PlayMusic = true;
                                                }
                                                if (SharedData.settings != null)
                                                    SharedData.settings.WriteSetting();
                                                break;
                                            case MenuAction.ToggleSFX:
                                                if (SharedData.settings.PlaySound)
                                                    SharedData.settings.PlaySound = false;
                                                else
                                                    SharedData.settings.PlaySound = true;
                                                if (SharedData.settings != null)
                                                    SharedData.settings.WriteSetting();
                                                break;
                                            // Entering a submenu resets that submenu's selection
                                            // to its first row.
                                            case MenuAction.Start:
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            case MenuAction.None:
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            // Each difficulty row records its difficulty before
                                            // opening its puzzle list; `DoLoadPuzzle` and the
                                            // preview read it later.
                                            case MenuAction.Easy:
                                                difficulty = MenuAction.Easy;
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            case MenuAction.Intermediate:
                                                difficulty = MenuAction.Intermediate;
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            case MenuAction.Hard:
                                                difficulty = MenuAction.Hard;
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            case MenuAction.Ultra:
                                                difficulty = MenuAction.Ultra;
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                    currentMenu.Peek().selItem = 0;
                                                }
                                                break;
                                            case MenuAction.LoadPuzzle:
                                                // In the puzzle list `selItem` is the puzzle index,
                                                // so the trial allows only rows 0-2, which are
                                                // puzzles 1-3.
                                                if (Guide.IsTrialMode && currentMenu.Peek().selItem>=3)
                                                {
                                                    gameMessage.messageText = "Puzzle unavailable in this trial version.  Press [A] to continue.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                }
                                                else
                                                    DoLoadPuzzle(currentMenu.Peek().selItem + 1);
                                                break;
                                            case MenuAction.Purchase:
                                                // Sign-in is checked for the pad that pressed A, and
                                                // the marketplace is opened for that same player.
                                                if (!SharedData.signedIn[i] || !SharedData.onLIVE[i])
                                                {
                                                    gameMessage.messageText = "Must be signed into Xbox LIVE.  Press [A] to continue.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                }
                                                else
                                                   Guide.ShowMarketplace(SharedData.IntToPlayerIndex(i));
                                                break;
                                            // A cleared or empty cache shows a message instead of
                                            // the browser. Otherwise the pushed node's `LoadSaved`
                                            // first row switches to browser mode.
                                            case MenuAction.LoadSaved:
                                                if (Guide.IsTrialMode)
                                                {
                                                    gameMessage.messageText = "Savegames are unavailable in the trial version.  Press [A] to continue.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                }
                                                else if (saveGames == null)
                                                {
                                                    gameMessage.messageText = "No savegames found!  Press [A] to continue.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                }
                                                else
                                                if (currentMenu.Peek().subitems[currentMenu.Peek().selItem].subitems.Count > 0)
                                                {
                                                    currentMenu.Push(currentMenu.Peek().subitems[currentMenu.Peek().selItem]);
                                                }
                                                break;
                                            case MenuAction.Save:
                                                // The Save row is chosen from main, so the top menu
                                                // is main here; a first row still set to `Start`
                                                // means no puzzle has been loaded.
                                                if (currentMenu.Peek().subitems[0].action == MenuAction.Start)
                                                {
                                                    gameMessage.messageText = "No game in progress to save!  Press [A] to continue.";
                                                    gameMessage.isVisible = true;
                                                    gameState = 1;
                                                }
                                                else
                                                    if (Guide.IsTrialMode)
                                                    {
                                                        gameMessage.messageText = "Savegames are unavailable in the trial version.  Press [A] to continue.";
                                                        gameMessage.isVisible = true;
                                                        gameState = 1;
                                                    }
                                                    else
                                                    {
                                                        // The puzzle returns null when it has nothing to
                                                        // save, and then the same message is shown.
                                                        save = currentPuzzle.saveGame();
                                                        if (save == null)
                                                        {
                                                            gameMessage.messageText = "No game in progress to save!  Press [A] to continue.";
                                                            gameMessage.isVisible = true;
                                                            gameState = 1;
                                                        }
                                                        else
                                                        {
                                                            gameMessage.messageText = "Saving game, please wait...";
                                                            gameMessage.isVisible = true;
                                                            // The save is written later, in state 2, once the
                                                            // screenshot taken through `screenieHandler` (which
                                                            // must have a subscriber) is ready.
                                                            screenieHandler();
                                                            gameState = 2;
                                                        }
                                                    }
                                                break;
                                            case MenuAction.Unpause:
                                                UnpauseGame();
                                                break;
                                        }
                                    }
                                }
                                else if(currentMenu.Peek().subitems[0].action != MenuAction.Credits)
                                {
                                    // Left and right step through the saves and wrap around at
                                    // both ends.
                                    if ((state[i].ThumbSticks.Left.X > 0.1 || state[i].DPad.Right == ButtonState.Pressed) && ts.TotalMilliseconds >= 150)
                                    {
                                        savePointer++;
                                        if (savePointer >= saveGames.Count)
                                            savePointer -= saveGames.Count;
                                        if (SharedData.settings != null && SharedData.settings.PlaySound)
                                            soundBank.PlayCue("MenuBlip");
                                    }
                                    else if ((state[i].ThumbSticks.Left.X < -0.1 || state[i].DPad.Left == ButtonState.Pressed) && ts.TotalMilliseconds >= 150)
                                    {
                                        savePointer--;
                                        if (savePointer < 0)
                                            savePointer += saveGames.Count;
                                        if (SharedData.settings != null && SharedData.settings.PlaySound)
                                            soundBank.PlayCue("MenuBlip");
                                    }
                                    if (state[i].Buttons.A == ButtonState.Released && oldState[i].Buttons.A==ButtonState.Pressed)
                                    {
                                        // A on the browser tries to resume the shown save. The
                                        // save needs at least as many connected controllers as its
                                        // player count, and every named player signed in.
                                        SaveGame current = saveGames[savePointer];
                                        // `break` here and below leaves the pad loop, so no other
                                        // pad, and neither B nor Start, is read for the rest of
                                        // this frame.
                                        if (current.players > SharedData.ConnectedControllers)
                                        {
                                            gameMessage.messageText = "Please connect more controllers!  Press [A] to continue.";
                                            gameMessage.isVisible = true;
                                            gameState = 1;
                                            break;
                                        }
                                        else
                                        {
                                            int namedPlayers=0, connected=0;
                                            // Unnamed player slots are ignored. Each named slot
                                            // counts once if any signed-in gamer's tag matches it,
                                            // ignoring case.
                                            for (int j = 0; j < current.players; j++)
                                            {
                                                if (current.playerNames[j] != "")
                                                {
                                                    namedPlayers++;
                                                    foreach (SignedInGamer connectedPlayer in Gamer.SignedInGamers)
                                                        if (connectedPlayer.Gamertag.ToLower() == current.playerNames[j].ToLower())
                                                        {
                                                            connected++;
                                                            break;
                                                        }
                                                }
                                            }
                                            if (connected < namedPlayers)
                                            {
                                                gameMessage.messageText = "Please ensure all listed gamers are signed in!  Press [A] to continue.";
                                                gameMessage.isVisible = true;
                                                gameState = 1;
                                                break;
                                            }
                                            else
                                            {
                                                // This local shadows the field. The field is set
                                                // after the handler runs, so a later Save asks this
                                                // puzzle for its data.
                                                SlidePuzzle currentPuzzle = new SlidePuzzle(spriteBatch, viewport, services, current.puzzleID,current.subDivisions);
                                                currentPuzzle.LoadGame(current);
                                                MediaPlayer.Stop();
                                                runPuzzleHandler(currentPuzzle);
                                                this.currentPuzzle = currentPuzzle;
                                                while (currentMenu.Peek() != main)
                                                    currentMenu.Pop();
                                                main.subitems[0].Text = "Resume";
                                                main.subitems[0].action = MenuAction.Unpause;
                                                
                                                if (!main.subitems[main.subitems.Count - 2].Text.Equals("New Puzzle"))
                                                {
                                                    main.subitems.Insert(main.subitems.Count - 1, new MenuItem("New Puzzle"));
                                                    main.subitems[main.subitems.Count - 2].subitems.Add(new MenuItem("Confirm", MenuAction.NewPuzzle));
                                                    main.subitems[main.subitems.Count - 2].subitems.Add(new MenuItem("Cancel", MenuAction.Back));
                                                }
                                                main.selItem = 0;
                                            }
                                        }
                                    }
                                    else if (state[i].Buttons.X == ButtonState.Released && oldState[i].Buttons.X==ButtonState.Pressed)
                                    {
                                        // The entry is removed from both parallel lists and from
                                        // the settings list. The settings index mirrors the
                                        // browser index because the list was read newest first.
                                        // For example, with 3 saves, pointer 0 names the settings
                                        // entry at index 2.
                                        saveGames.RemoveAt(savePointer);
                                        screenies.RemoveAt(savePointer);
                                        StorageContainer container = SharedData.gameSettings.OpenContainer("Puzzlix");
                                        File.Delete(Path.Combine(container.Path, SharedData.settings.Saves[SharedData.settings.Saves.Count - (savePointer + 1)]));
                                        container.Dispose();
                                        SharedData.settings.Saves.RemoveAt(SharedData.settings.Saves.Count - (savePointer + 1));
                                        SharedData.settings.WriteSetting();
                                        // Deleting the last entry moves the pointer back one.
                                        // Deleting the only entry leaves -1, which clears the
                                        // cache and leaves the browser.
                                        if (savePointer == saveGames.Count)
                                            savePointer--;
                                        if (savePointer == -1)
                                        {
                                            saveGames = null;
                                            currentMenu.Pop();
                                            
                                        }
                                    }
                                }
                                // B backs out of any submenu, including credits and the browser,
                                // and resets the browser pointer. On main it resumes a paused
                                // game.
                                if (state[i].Buttons.B == ButtonState.Released && oldState[i].Buttons.B==ButtonState.Pressed)
                                {
                                    if (main != currentMenu.Peek())
                                    {
                                        currentMenu.Peek().selItem = 0;
                                        currentMenu.Pop();
                                        savePointer = 0;
                                    }
                                    else if(main.subitems[0].action==MenuAction.Unpause)
                                        UnpauseGame();
                                }
                                // Start resumes only from main's in-game form, so it has no effect
                                // before a game is started.
                                if (state[i].Buttons.Start == ButtonState.Released && oldState[i].Buttons.Start==ButtonState.Pressed)
                                {
                                    if (main.subitems[0].action == MenuAction.Unpause)
                                        UnpauseGame();
                                }
                            }
                        }
                        break;
                    // Any of the four slots releasing A closes the message. With the keyboard in
                    // use, slot 0 holds its state.
                    case 1: //Gamemessage
                        for (int i = 0; i < 4; i++)
                        {
                            if (state[i].Buttons.A == ButtonState.Released && oldState[i].Buttons.A==ButtonState.Pressed)
                            {
                                gameMessage.isVisible = false;
                                gameState = 0;
                            }
                        }
                        break;
                    // Stays in this state across frames until `SharedData.ScreenshotTaken` is set.
                    // Then it writes the pending save, shows a confirmation and clears the flag
                    // for the next save.
                    case 2:
                        if (SharedData.ScreenshotTaken)
                        {
                            StorageContainer container = SharedData.gameSettings.OpenContainer("Puzzlix");
                            try
                            {
                                // The file name holds the year, month, day, hour, minute and
                                // second, so saves made in separate seconds get separate files.
                                string filename = "save" + DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss");
                                StreamWriter writer = File.CreateText(Path.Combine(container.Path, filename));
                                XmlSerializer serializer = new XmlSerializer(typeof(SaveGame));
                                save.SetScreenshot(SharedData.screenshot);
                                save.saved = DateTime.Now;
                                // A loaded cache gets the new save at its front (newest first),
                                // and the pointer moves up to stay on the save that was shown.
                                // With no cache, nothing is added, and the reload block picks the
                                // save up from disk on a later frame.
                                if (saveGames != null)
                                {
                                    saveGames.Insert(0, save);
                                    screenies.Insert(0, SharedData.screenshot);
                                    savePointer++;
                                    if (savePointer > saveGames.Count)
                                        savePointer--;
                                }
                                serializer.Serialize(writer, save);
                                writer.Flush();
                                writer.Close();
                                writer.Dispose();
                                container.Dispose();
                                // The file name is appended to the end of the settings list, which
                                // the loader reads from its end, so it stays the newest.
                                if (SharedData.settings != null)
                                    SharedData.settings.Saves.Add(filename);
                                if (SharedData.settings != null)
                                    SharedData.settings.WriteSetting();
                                gameMessage.messageText = "Game Saved.  Press [A] to continue.";
                                gameMessage.isVisible = true;
                                gameState = 1;
                            }
                            finally
                            {
                                if (container != null)
                                    container.Dispose();
                            }
                            SharedData.ScreenshotTaken = false;
                        }
                        break;
                }
            }
            // Copied on every frame, including while the guide is open, so that release checks
            // always compare against the previous frame.
            for (int i = 0; i < 4; i++)
            {
                oldState[i] = state[i].Duplicate();
            }
            // The audio engine is updated once per frame to keep the sound bank's cues playing.
            audioEngine.Update();
            base.Update(gameTime);
        }
    }
}
