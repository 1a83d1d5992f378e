/*
 * Runs the game. It sizes the back buffer, sets up gamer services and shared data, then builds the
 * menu on a background thread while a loading message is drawn. Each frame, Update keeps a storage
 * device selected, turns the keyboard into a pad state and hands the frame to the menu or the
 * puzzle according to gameState; Draw does the same after taking any pending screenshot. The menu
 * and puzzles reach the game only through delegate events, and each handler switches gameState.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace Puzzlix
{
    public delegate void LevelEnd();
    public delegate void Pause();
    public delegate void Unpause();
    delegate SlidePuzzle LoadPuzzle(int puzzID, int subdivisions);
    delegate void RunPuzzle(SlidePuzzle puzzle);
    public delegate void TakeScreenshot();
    public delegate void NewPuzzle();

    public class Puzzlix : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        /// <summary>
        /// The title-safe area, read in Initialize after the back buffer size is applied, and
        /// handed to the menu and to every puzzle.
        /// </summary>
        Rectangle viewport;

        // sub-game components
        Menu menu;
        /// <summary>
        /// Null before the first puzzle and after NewPuzzle. State 1 and Unpause both call into it
        /// without a null check, so it must be set whenever state 1 is entered.
        /// </summary>
        SlidePuzzle puzzle;

        // 0 for MENU
        // 1 for SPs
        // 2 for initializing
        int gameState;

        /// <summary>
        /// Set by Screenie and cleared by the next Draw that finds a puzzle, so a request made with
        /// no puzzle waits until one exists.
        /// </summary>
        bool takeScreenshot;

        GamerServicesComponent gamerservices;

        SpriteFont loadingFont;
        /// <summary>
        /// Written by the loader thread once the menu is wired up. Update reads it in state 2,
        /// moves to the menu and resets it.
        /// </summary>
        bool LoadedMenu;

        public Puzzlix()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }
                
        protected override void Initialize()
        {
            // Only exact 16:9, 16:10 and 4:3 ratios change the buffer, each to a height of 600,
            // and 1066 is 600 times 16/9 truncated. Any other ratio, or one whose float differs
            // even slightly, keeps the default size.
            DisplayMode mode = GraphicsDevice.DisplayMode;
            if (mode.AspectRatio == 16.0f / 9.0f)
            {
                graphics.PreferredBackBufferWidth = 1066;
                graphics.PreferredBackBufferHeight = 600;
                graphics.ApplyChanges();
            }
            else if (GraphicsDevice.DisplayMode.AspectRatio == 16.0f / 10.0f)
            {
                graphics.PreferredBackBufferWidth = 959;
                graphics.PreferredBackBufferHeight = 600;
                graphics.ApplyChanges();
            }
            else if (GraphicsDevice.DisplayMode.AspectRatio == 4.0f / 3.0f)
            {
                graphics.PreferredBackBufferWidth = 800;
                graphics.PreferredBackBufferHeight = 600;
                graphics.ApplyChanges();
            }

            // Create a new safe zone for the game
            viewport = GraphicsDevice.Viewport.TitleSafeArea;

            gamerservices = new GamerServicesComponent(this);
            this.Components.Add(gamerservices);

            // The handlers index the four-slot arrays that SharedData.Setup creates just below.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

            SharedData.Setup(GraphicsDevice);

            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            gameState = 2;
            takeScreenshot = false;

            loadingFont = Content.Load<SpriteFont>("Fonts\\Ravie35");
            
            // The menu is built off the game thread so Draw can keep showing the loading text. The
            // menu field is assigned before LoadedMenu is set, and Update leaves state 2 only
            // after that flag is set.
            System.Threading.Thread menuLoader = new System.Threading.Thread(LoadMenu);
            menuLoader.Start();
        }

        private void LoadMenu()
        {
            // Builds the menu, subscribes the game's callbacks to its events and keeps the loading
            // screen up for at least two seconds.
            DateTime beg = DateTime.Now;

            menu = new Menu(spriteBatch, viewport, Services);
            menu.LevelEnd += new LevelEnd(EndOfLevel);
            menu.LoadPuzzle += new LoadPuzzle(LoadPuzzle);
            menu.Unpause += new Unpause(Unpause);
            menu.NewPuzzle += new NewPuzzle(NewPuzzle);
            menu.Screenie += new TakeScreenshot(Screenie);
            menu.RunPuzzle += new RunPuzzle(RunPuzzle);

            TimeSpan length = DateTime.Now - beg;
            // Pads the load to two seconds: if construction took 500 ms, the thread sleeps a
            // further 1500 ms.
            if (length.TotalMilliseconds < 2000)
            {
                System.Threading.Thread.Sleep(2000 - (int)length.TotalMilliseconds);
            }

            LoadedMenu = true;
        }

        /// <summary>
        /// Takes a puzzle the menu already built, attaches the game's handlers to it and makes it
        /// current in state 1.
        /// </summary>
        private void RunPuzzle(SlidePuzzle puzzle)
        {
            // A loaded game replaces the paused one.
            if (this.puzzle != null)
                this.puzzle.Dispose();
            gameState = 1;
            puzzle.LevelEnd += new LevelEnd(EndPuzzle);
            puzzle.Pause += new Pause(Pause);
            this.puzzle = puzzle;
        }

        /// <summary>
        /// Disposes the current puzzle, if any, and clears the field so a later LoadPuzzle or
        /// RunPuzzle starts from nothing.
        /// </summary>
        private void NewPuzzle()
        {
            if (puzzle != null)
                puzzle.Dispose();
            puzzle = null;
        }

        /// <summary>
        /// Returns play to the current puzzle. The puzzle must not be null here, since Resume is
        /// called on it directly.
        /// </summary>
        private void Unpause()
        {
            gameState = 1;
            puzzle.Resume();
        }

        /// <summary>
        /// Raised by a puzzle. It hands the frame loop to the menu in state 0 and calls the menu's
        /// Paused method.
        /// </summary>
        private void Pause()
        {
            gameState = 0;
            menu.Paused();
        }
        
        /// <summary>
        /// Builds a puzzle from puzzID and subdivisions and makes it current in state 1 with the
        /// game's handlers attached. It then returns the puzzle to the menu that asked for it.
        /// </summary>
        private SlidePuzzle LoadPuzzle(int puzzID, int subdivisions)
        {
            puzzle = new SlidePuzzle(spriteBatch, viewport, Services, puzzID, subdivisions);
            gameState = 1;
            puzzle.LevelEnd += new LevelEnd(EndPuzzle);
            puzzle.Pause += new Pause(Pause);
            return puzzle;
        }

        private void Screenie()
        {
            takeScreenshot = true;
        }
                
        /// <summary>
        /// The menu's LevelEnd quits the game outright.
        /// </summary>
        private void EndOfLevel()
        {
            Exit();
        }
        
        /// <summary>
        /// A puzzle's LevelEnd calls menu.NewLevel and returns the frame loop to the menu.
        /// </summary>
        private void EndPuzzle()
        {
            menu.NewLevel();
            gameState = 0;
        }

        protected override void UnloadContent()
        {

        }

        protected override void Update(GameTime gameTime)
        {
            gamerservices.Update(gameTime);

            // The selector is shown in three cases: when there is no device and no request is
            // pending, when the chosen device is disconnected, or when the device has under
            // 524,288 bytes free. While the Guide is open, or if the call throws, settingsRes
            // stays null and the next frame tries again.
            if ((SharedData.gameSettings == null && SharedData.settingsRes == null) ||
                    (SharedData.gameSettings != null && !SharedData.gameSettings.IsConnected) ||
                    (SharedData.gameSettings != null && SharedData.gameSettings.FreeSpace < 512 * 1024))
            {
                SharedData.gameSettings = null;
                SharedData.res = null;

                if (!Guide.IsVisible)
                {
                    try
                    {
                        SharedData.gameSettings = null;
                        // The request is asynchronous. The else branch below collects the device
                        // on a later frame once the request completes.
                        SharedData.settingsRes = Guide.BeginShowStorageDeviceSelector(512 * 1024, 1, null, null);
                    }
                    catch
                    {

                    }
                }
            }
            else if (SharedData.settingsRes != null && SharedData.settingsRes.IsCompleted && SharedData.gameSettings == null)
            {
                // Clearing settingsRes here lets the checks above reopen the selector if the
                // returned device is null or is later lost.
                SharedData.gameSettings = Guide.EndShowStorageDeviceSelector(SharedData.settingsRes);
                SharedData.settingsRes = null;
            }

            if (SharedData.gameSettings != null && SharedData.settings == null)
            {
                SharedData.settings = new Settings(SharedData.gameSettings);
            }

            // With no pad connected, the keyboard stands in for pad one.
            SharedData.keyboardOnly = SharedData.ConnectedControllers == 0;
            SharedData.keyboardState = ReadKeyboard();
            
            switch (gameState)
            {
                case 0:
                    menu.Update(gameTime);
                    break;
                case 1:
                    puzzle.Update(gameTime);
                    break;
                case 2:
                    // State 2 does nothing until the loader thread is done. Resetting the flag
                    // makes the switch to the menu happen only once.
                    if (LoadedMenu)
                    {
                        LoadedMenu = false;
                        gameState = 0;
                    }
                    break;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Arrows are the D-pad; A, B, X and Y those buttons; Enter is Start; Page Up and Page Down
        /// are the left and right triggers, full while held.
        /// </summary>
        private static GamePadState2 ReadKeyboard()
        {
            // Each call builds a fresh state, so inputs with no key here keep their defaults, and
            // the triggers are only ever 0 or 1.
            KeyboardState keys = Keyboard.GetState();
            GamePadState2 state = new GamePadState2();
            state.DPad.Up = KeyButton(keys, Keys.Up);
            state.DPad.Down = KeyButton(keys, Keys.Down);
            state.DPad.Left = KeyButton(keys, Keys.Left);
            state.DPad.Right = KeyButton(keys, Keys.Right);
            state.Buttons.A = KeyButton(keys, Keys.A);
            state.Buttons.B = KeyButton(keys, Keys.B);
            state.Buttons.X = KeyButton(keys, Keys.X);
            state.Buttons.Y = KeyButton(keys, Keys.Y);
            state.Buttons.Start = KeyButton(keys, Keys.Enter);
            state.Triggers.Left = keys.IsKeyDown(Keys.PageUp) ? 1 : 0;
            state.Triggers.Right = keys.IsKeyDown(Keys.PageDown) ? 1 : 0;
            return state;
        }

        private static ButtonState KeyButton(KeyboardState keys, Keys key)
        {
            return keys.IsKeyDown(key) ? ButtonState.Pressed : ButtonState.Released;
        }

        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // The 1-based index is used for the default name, and every array slot uses index - 1.
            // For example, PlayerIndex.Three gives index 3, slot 2 and the name "Player 3" after
            // sign-out.
            int index = SharedData.PlayerIndexToInt(e.Gamer.PlayerIndex)+1;
            SharedData.signedIn[index - 1] = true;
            SharedData.onLIVE[index - 1] = e.Gamer.IsSignedInToLive;
            SharedData.PlayerNames[index - 1] = e.Gamer.Gamertag;
        }

        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            int index = SharedData.PlayerIndexToInt(e.Gamer.PlayerIndex)+1;
            SharedData.signedIn[index - 1] = false;
            SharedData.onLIVE[index - 1] = false;
            SharedData.Storage[index - 1] = null;
            SharedData.PlayerNames[index - 1] = "Player " + index;
        }

        protected override void Draw(GameTime gameTime)
        {
            // Renders the puzzle into a target the size of the back buffer in its own batch, then
            // shrinks that into a quarter-size target. For example, 1066x600 becomes 266x150,
            // which is kept as SharedData.screenshot.
            if (takeScreenshot && puzzle != null)
            {
                RenderTarget2D tempScreen = new RenderTarget2D(GraphicsDevice,
                    GraphicsDevice.PresentationParameters.BackBufferWidth,
                    GraphicsDevice.PresentationParameters.BackBufferHeight,
                    false, SurfaceFormat.Color, DepthFormat.None);

                GraphicsDevice.SetRenderTarget(tempScreen);
                GraphicsDevice.Clear(Color.Black);

                spriteBatch.Begin();

                puzzle.Draw(gameTime);

                spriteBatch.End();

                GraphicsDevice.SetRenderTarget(null);
                // The target is used as a texture only after it is released from the device.
                SharedData.screenshot = tempScreen;
                

                tempScreen = new RenderTarget2D(GraphicsDevice,
                    GraphicsDevice.PresentationParameters.BackBufferWidth / 4,
                    GraphicsDevice.PresentationParameters.BackBufferHeight / 4,
                    false, SurfaceFormat.Color, DepthFormat.None);

                GraphicsDevice.SetRenderTarget(tempScreen);

                spriteBatch.Begin();

                spriteBatch.Draw(SharedData.screenshot, new Rectangle(0, 0, tempScreen.Width, tempScreen.Height), Color.White);

                spriteBatch.End();

                GraphicsDevice.SetRenderTarget(null);

                // The full-size target is drawn into the quarter-size one and no longer needed.
                SharedData.screenshot.Dispose();
                SharedData.screenshot = tempScreen;
                // ScreenshotTaken is set here and never cleared in this class.
                SharedData.ScreenshotTaken = true;

                takeScreenshot = false;
            }
            
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin();

            switch (gameState)
            {
                case 0:
                    menu.Draw(gameTime);
                    break;
                case 1:
                    puzzle.Draw(gameTime);
                    break;
                case 2:
                    Vector2 textSize = loadingFont.MeasureString("Loading, please wait...");

                    spriteBatch.DrawString(loadingFont, "Loading, please wait...",
                        new Vector2(viewport.X + (viewport.Width - textSize.X) / 2,
                            viewport.Y + (viewport.Height - textSize.Y) / 2), Color.White);
                    break;
            }

            spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
