/*
 * Runs a split-screen sliding-tile puzzle for one to four local players, each solving their own
 * copy of the same scrambled picture. The constructor loads assets and calls LoadPuzzle, which
 * cuts the picture into a square grid, scrambles it with Randomize and MoveAlong, and gives every
 * SlideBox that layout. Update is a state machine over gameState that is driven by button releases
 * compared against the previous frame, and it also alternates the two music tracks. Draw renders
 * each board through DrawPlayer, then the timer and the message box. saveGame and LoadGame capture
 * and restore boards, cursors, pads and elapsed time.
 */
namespace Puzzlix
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Media;
	using Microsoft.Xna.Framework.GamerServices;

	/// <summary>
	/// Game screen for the slide puzzle; owns the solved grid, the four player slots and all audio,
	/// and is driven each frame by Update and Draw.
	/// </summary>
	class SlidePuzzle : PuzzleTemplate
	{
		private Texture2D background;
		private Texture2D box;
		private Texture2D puzzle;
		private Texture2D bevel;
		private Texture2D selection;
		private Texture2D buttons;
		/// <summary>
		/// Solved layout: originalSections[i, j] is the picture rectangle for column i, row j; the
		/// win check, tile numbers and solved view all read it, so it must stay in solved order.
		/// </summary>
		private Rectangle[,] originalSections;
		/// <summary>
		/// Same rectangles in reading order (row by row), so a rectangle's index plus one is its
		/// tile number; with 4 divisions the tile at column 2, row 1 has index 6 and shows 7.
		/// </summary>
		private List<Rectangle> originalSectionsList;
		private SpriteFont font24, smallFont;
		private Message gameMessage;
		private Random randNo;
		/// <summary>
		/// subDivisions is tiles per side; drawSize is the on-screen side of one tile, 400 /
		/// subDivisions, halved once when a second player joins or a multiplayer save loads, so 4
		/// divisions give 100 px alone and 50 px shared.
		/// </summary>
		private int subDivisions, drawSize;
		private Track[] backgroundMusic;
		/// <summary>
		/// Index into backgroundMusic; playback flips it with 1 - currentSong before playing, so
		/// the two tracks alternate.
		/// </summary>
		private int currentSong;
		/// <summary>
		/// Four fixed slots; players join in order, so slots 0 to playerCount - 1 are the ones in
		/// use.
		/// </summary>
		private SlideBox[] players;
		private int playerCount;
		private int gameState; //0 = Join Screen
							   //1 = Playing
							   //2 = Missing Pad
							   //3 = A player won
							   //4 = Paused
							   //5 = Trial player limit reached
							   //6 = Assign players' controllers

		private DateTime last;
		/// <summary>
		/// Set after MediaPlayer.Play until Update sees the player report Playing; stops Update
		/// from calling Play again each frame while a track starts, and stops the unpause from
		/// calling Resume over it.
		/// </summary>
		private bool startingSong;
		public int puzzleID;
		/// <summary>
		/// Seconds of play, added only in state 1; stored in saves and submitted as the high-score
		/// time.
		/// </summary>
		private double timeRunning;

		/// <summary>
		/// Raised when play is paused by Start or by the guide opening during play.
		/// </summary>
		public event Pause Pause;

		private AudioEngine audioEngine;
		private WaveBank waveBank;
		private SoundBank soundBank;


		/// <summary>
		/// Needs divisions of at least 2: Randomize keeps redrawing a row or column different from
		/// the blank's, which can never succeed on a one-tile side. puzzID selects which puzzle
		/// texture is loaded.
		/// </summary>
		public SlidePuzzle(SpriteBatch spriteBatch, Rectangle viewport, IServiceProvider services, int puzzID, int divisions)
			: base(spriteBatch, viewport, services)
		{
			content.RootDirectory = "Content";
			background = content.Load<Texture2D>(@"Slide\Textures\background");
			box = content.Load<Texture2D>(@"Slide\Textures\box");
			bevel = content.Load<Texture2D>(@"Slide\Textures\bevel");
			selection = content.Load<Texture2D>(@"Slide\Textures\selection");
			buttons = content.Load<Texture2D>(@"Textures\Buttons");

			font24 = content.Load<SpriteFont>(@"Fonts\Ravie24");
			smallFont = content.Load<SpriteFont>(@"Fonts\ComicSansMS");

			puzzleID = puzzID;
			if (audioEngine == null)
			{
				this.audioEngine = new AudioEngine(@"Content\Music\GameAudio.xgs");
			}
			if (waveBank == null)
			{
				waveBank = new WaveBank(this.audioEngine, @"Content\Music\Waves.xwb");
			}
			if (soundBank == null)
			{
				soundBank = new SoundBank(this.audioEngine, @"Content\Music\Sounds.xsb");
			}

			backgroundMusic = new Track[2];
			backgroundMusic[0] = new Track(content.Load<Song>(@"Music\SmoothInt"), "tunes.example", "Smooth Introduction");
			backgroundMusic[1] = new Track(content.Load<Song>(@"Music\Underwater"), "tunes.example", "Underwater");
			// Starting at 1 means the first flip in Update plays track 0.
			currentSong = 1;
			startingSong = false;
			players = new SlideBox[4];
			players[0] = new SlideBox();
			players[1] = new SlideBox();
			players[2] = new SlideBox();
			players[3] = new SlideBox();
			playerCount = 0;

			subDivisions = divisions;
			// Integer division: 3 divisions give 133 px tiles and a 399 px board.
			drawSize = 400 / subDivisions;
			for (int i = 1; i <= 4; i++)
			{
				players[i - 1].sections = new Rectangle[subDivisions, subDivisions];
				players[i - 1].soundBank = this.soundBank;
			}
			originalSections = new Rectangle[subDivisions, subDivisions];
			randNo = new Random();

			gameMessage = new Message(content.Load<Texture2D>(@"Textures\Notice"), smallFont, "");
			gameMessage.messageText = "Press [A] to join. Press [START] when players have joined.";
			gameMessage.isVisible = true;
			gameState = 0;

			// Must come after originalSections and the players exist, since it fills the first and
			// replaces each player's grid.
			LoadPuzzle("Slide\\Textures\\puzzle" + puzzID.ToString());

		}

		/// <summary>
		/// Returns null when nobody has joined. Each used slot stores its grid, its blank and
		/// cursor packed as a Vector4 (blank X, blank Y, cursor X, cursor Y), its pad, and its
		/// profile name, or an empty string when that pad is not signed in; LoadGame leaves a slot
		/// with an empty name for manual assignment.
		/// </summary>
		public SaveGame saveGame()
		{
			if (playerCount == 0)
			{
				return null;
			}
			SaveGame s = new SaveGame();
			// Elapsed time is truncated to whole seconds.
			s.Setup(puzzleID, subDivisions, playerCount, (int)timeRunning);
			for (int i = 0; i < playerCount; i++)
			{
				s.Sections[i] = RectangleFunctions.Safe2DRect(players[i].sections);

				s.positions[i] = new Vector4(players[i].pX, players[i].pY, players[i].sX, players[i].sY);
				s.playerIndices[i] = players[i].player;
				if (SharedData.signedIn[PlayerIndexToInt(players[i].player)])
				{
					s.playerNames[i] = SharedData.GetPlayerName(PlayerIndexToInt(players[i].player));
				}
				else
				{
					s.playerNames[i] = "";
				}
			}


			return s;
		}

		/// <summary>
		/// Puts the game straight into play: flips to the other track, restarts the clock base so
		/// paused time is not counted, and clears setStates so the next Update copies the current
		/// pad states into oldState, which keeps a button still held from registering as a release.
		/// </summary>
		public void Resume()
		{
			gameState = 1;
			startingSong = false;
			currentSong = 1 - currentSong;
			MediaPlayer.Stop();
			last = DateTime.Now;
			if (SharedData.settings != null && SharedData.settings.PlayMusic)
			{
				MediaPlayer.Play(backgroundMusic[currentSong].track);
				// Update waits for this track to report Playing before starting another.
				startingSong = true;
			}
			setStates = false;

		}

		/// <summary>
		/// Restores a save into the first save.players slots and leaves the game paused (state 4),
		/// or in controller assignment (state 6) when any slot has no pad. A slot is matched by
		/// comparing its stored name, ignoring case, with the names of signed-in profiles; the
		/// first match wins.
		/// </summary>
		public void LoadGame(SaveGame save)
		{
			int newState = 4;

			playerCount = save.players;
			for (int i = 0; i < playerCount; i++)
			{
				players[i].sections = RectangleFunctions.RectTo2DRect(save.Sections[i]);

				players[i].pX = (int)save.positions[i].X;
				players[i].pY = (int)save.positions[i].Y;
				players[i].sX = (int)save.positions[i].Z;
				players[i].sY = (int)save.positions[i].W;

				if (save.playerNames[i] != "")
				{
					for (int j = 0; j < 4; j++)
					{
						if (SharedData.signedIn[j] &&
							SharedData.PlayerNames[j].ToLower() == save.playerNames[i].ToLower())
						{
							players[i].player = SharedData.IntToPlayerIndex(j);
							players[i].soundBank = this.soundBank;
							players[i].assigned = true;
							break;
						}
					}
				}
			}

			// With exactly one pad connected and one player, that player takes the first connected
			// pad, replacing any name match.
			if (SharedData.ConnectedControllers == 1 && playerCount == 1)
			{
				for (int i = 0; i < 4; i++)
				{
					if (GamePad.GetCapabilities(SharedData.IntToPlayerIndex(i)).IsConnected)
					{
						players[0].player = SharedData.IntToPlayerIndex(i);
						players[0].assigned = true;
						players[0].soundBank = this.soundBank;
						break;
					}
				}
			}

			//All players assigned
			for (int i = 0; i < playerCount; i++)
			{
				if (!players[i].assigned)
				{
					newState = 6;
					break;
				}
			}
			
			// Mirrors the join screen, where drawSize is halved at the second join; starting from
			// the constructor's size, 4 divisions become 50 px tiles.
			if (playerCount > 1)
			{
				drawSize = drawSize / 2;
			}

			this.timeRunning = save.time;
			gameState = newState;
			switch (gameState)
			{
				case 4:
					gameMessage.messageText = "Game Loaded.  Press [START] to continue.";
					break;
				case 6:
					gameMessage.messageText = "Please press [A] on the controllers that you wish to use.";
					break;
			}
			gameMessage.isVisible = true;
			// Random 0 or 1; the next play flips it first.
			currentSong = randNo.Next(0, 2);
			startingSong = false;
			// Update starts a track again on a later frame when music is enabled.
			MediaPlayer.Stop();
		}

		public override void Dispose()
		{
			// The sound and wave banks are disposed before the audio engine they were created
			// from.
			content.Unload();
			soundBank.Dispose();
			waveBank.Dispose();
			audioEngine.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Scrambles the grid only through legal slides of the blank at (pX, pY), so the result
		/// stays solvable. For each cell, in shuffled order, the blank travels to it by row then
		/// column, then makes 100 moves alternating between a random other column in its row and a
		/// random other row in its column; finally it returns to the bottom-right corner.
		/// </summary>
		public void Randomize(ref Rectangle[,] sections, ref int pX, ref int pY)
		{
			int i, j, k;
			int direction = 0;
			List<Point> pointList = new List<Point>();
			List<Point> randomList = new List<Point>();
			for (i = 0; i < subDivisions; i++)
			{
				for (j = 0; j < subDivisions; j++)
				{
					pointList.Add(new Point(i, j));
				}
			}

			// Moves the points into randomList in random order.
			for (i = pointList.Count - 1; i >= 0; i--)
			{
				randomList.Add(pointList[randNo.Next(0, i)]);
				// Remove deletes the first equal Point; the points are distinct, so it removes
				// exactly the one just picked.
				pointList.Remove(randomList.Last());
			}

			// The loops above leave j at subDivisions, one past the board.
			j = k = 0;
			while (randomList.Count > 0)
			{
				// Two steps because MoveAlong only acts when the target shares a row or column
				// with the blank.
				MoveAlong(ref sections, ref pX, ref pY, randomList[0].X, pY);
				MoveAlong(ref sections, ref pX, ref pY, pX, randomList[0].Y);
				for (i = 0; i < 100; i++)
				{
					if (direction == 0)
					{
						// Redraws until the column differs from the blank's, so every move shifts
						// at least one tile; j carries over from the last move and is only redrawn
						// when it equals pX.
						while (j == pX)
						{
							j = randNo.Next(0, subDivisions);
						}
						k = pY;
					}
					else
					{
						j = pX;
						while (k == pY)
						{
							k = randNo.Next(0, subDivisions);
						}
					}
					// direction is not reset per cell, so the alternation continues across the
					// outer loop.
					direction = 1 - direction;
					MoveAlong(ref sections, ref pX, ref pY, j, k);
				}
				randomList.RemoveAt(0);
			}

			// The solved layout has its empty cell at the bottom-right, so the blank ends there.
			MoveAlong(ref sections, ref pX, ref pY, subDivisions - 1, pY);
			MoveAlong(ref sections, ref pX, ref pY, pX, subDivisions - 1);
		}

		/// <summary>
		/// Slides the tiles between the blank and (sX, sY) one cell toward the blank, leaving the
		/// blank at (sX, sY); does nothing when they share neither row nor column. Each step copies
		/// the neighbour's rectangle into the blank cell, so the final blank cell still holds a
		/// copy of the last moved tile. Example: blank at row 3, target row 1: row 2 moves to 3,
		/// row 1 to 2, blank ends at row 1.
		/// </summary>
		private void MoveAlong(ref Rectangle[,] sections, ref int pX, ref int pY, int sX, int sY)
		{
			if (pX == sX && pY == sY)
			{
				return;
			}

			int i;
			if (pX == sX)
			{
				if (sY < pY)
				{
					for (i = pY - 1; i >= sY; i--)
					{
						sections[pX, pY] = sections[pX, i];
						pY = i;
					}
				}
				else if (sY > pY)
				{
					for (i = pY + 1; i <= sY; i++)
					{
						sections[pX, pY] = sections[pX, i];
						pY = i;
					}
				}

			}
			else if (pY == sY)
			{
				if (sX < pX)
				{
					for (i = pX - 1; i >= sX; i--)
					{
						sections[pX, pY] = sections[i, pY];
						pX = i;
					}
				}
				else if (sX > pX)
				{
					for (i = pX + 1; i <= sX; i++)
					{
						sections[pX, pY] = sections[i, pY];
						pX = i;
					}
				}
			}

		}

		/// <summary>
		/// Crops the largest centered square and cuts it into subDivisions by subDivisions
		/// rectangles; a 640 by 480 image gives a 480 square from x = 80, and 4 divisions make 120
		/// px tiles. The solved grid starts with its blank at the bottom-right, is scrambled once,
		/// and every slot gets a grid of that layout with the cursor on the blank.
		/// </summary>
		private void LoadPuzzle(string puzzleFile)
		{
			puzzle = content.Load<Texture2D>(puzzleFile);
			int i, j;
			int x = 0;
			int y = 0;
			int puzzleSize;
			if (puzzle.Width > puzzle.Height)
			{
				puzzleSize = puzzle.Height;
				x = (puzzle.Width - puzzle.Height) / 2;
			}
			else if (puzzle.Height > puzzle.Width)
			{
				puzzleSize = puzzle.Width;
				y = (puzzle.Height - puzzle.Width) / 2;
			}
			else
			{
				puzzleSize = puzzle.Width;
			}
			originalSectionsList = new List<Rectangle>();

			for (j = 0; j < subDivisions; j++)
			{
				for (i = 0; i < subDivisions; i++)
				{
					// Integer tile size, so a square not divisible by subDivisions leaves a thin
					// unused strip at right and bottom.
					originalSections[i, j] = new Rectangle(x + i * (puzzleSize / subDivisions),
						y + j * (puzzleSize / subDivisions),
						puzzleSize / subDivisions,
						puzzleSize / subDivisions);
					originalSectionsList.Add(originalSections[i, j]);

				}
			}

			int pX, pY;
			Rectangle[,] shuffled = RectangleFunctions.RectTo2DRect(RectangleFunctions.Safe2DRect(originalSections));
			pX = subDivisions - 1;
			pY = pX;
			Randomize(ref shuffled, ref pX, ref pY);

			foreach (SlideBox s in players)
			{
				s.sections = RectangleFunctions.RectTo2DRect(RectangleFunctions.Safe2DRect(shuffled));
				s.pX = pX;
				s.pY = pY;
				// players[0] is set on the first pass, so every slot's cursor starts on the blank.
				s.sX = players[0].pX;
				s.sY = players[0].pY;
				s.drawOriginal = false;
			}

		}

		/// <summary>
		/// Slot of the joined player using that pad, or -1 if no joined player uses it.
		/// </summary>
		private int pID(PlayerIndex index)
		{
			int i;
			for (i = 0; i < 4; i++)
			{
				if (players[i].assigned && players[i].player == index)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Values outside One to Four fall back to "1".
		/// </summary>
		private string PlayerIndexToString(PlayerIndex index)
		{
			switch (index)
			{
				case PlayerIndex.One:
					return "1";
				case PlayerIndex.Two:
					return "2";
				case PlayerIndex.Three:
					return "3";
				case PlayerIndex.Four:
					return "4";
			}
			return "1";
		}

		/// <summary>
		/// Pads One to Four map to 0 to 3; anything else maps to 0.
		/// </summary>
		private int PlayerIndexToInt(PlayerIndex index)
		{
			switch (index)
			{
				case PlayerIndex.One:
					return 0;
				case PlayerIndex.Two:
					return 1;
				case PlayerIndex.Three:
					return 2;
				case PlayerIndex.Four:
					return 3;
			}
			return 0;
		}

		/// <summary>
		/// Inverse of PlayerIndexToInt; numbers outside 0 to 3 map to PlayerIndex.One.
		/// </summary>
		private PlayerIndex IntToPlayerIndex(int index)
		{
			switch (index)
			{
				case 0: return PlayerIndex.One;
				case 1: return PlayerIndex.Two;
				case 2: return PlayerIndex.Three;
				case 3: return PlayerIndex.Four;
			}
			return PlayerIndex.One;
		}

		/// <summary>
		/// Runs once per frame: reads input, manages music, advances the gameState machine, then
		/// stores this frame's input as oldState. Buttons act on release: a button counts when
		/// oldState shows Pressed and the current state shows Released.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			TimeSpan timeSpan = DateTime.Now - last;
			// Only the whole-second part of the gap is used and the rest is dropped when last
			// resets; a 1.4 s gap adds 1 second of play.
			if (timeSpan.Seconds >= 1)
			{
				last = DateTime.Now;
			}
			
			GamePadState2[] states = new GamePadState2[4];
			states[0] = new GamePadState2(GamePad.GetState(PlayerIndex.One));
			states[1] = new GamePadState2(GamePad.GetState(PlayerIndex.Two));
			states[2] = new GamePadState2(GamePad.GetState(PlayerIndex.Three));
			states[3] = new GamePadState2(GamePad.GetState(PlayerIndex.Four));
			// In keyboard-only mode the keyboard stands in for pad one.
			if (SharedData.keyboardOnly)
			{
				states[0] = SharedData.keyboardState;
			}
			// When setStates is false (Resume clears it), oldState is seeded from this frame, so
			// nothing counts as a release.
			if (!setStates)
			{
				for (int i = 0; i < 4; i++)
				{
					oldState[i] = states[i].Duplicate();
				}
				setStates = true;
			}
			
			MediaPlayer.Volume = 0.8f;

			if (MediaPlayer.GameHasControl)
			{
				// Resumes music paused elsewhere, but not while the game is paused.
				if (MediaPlayer.State == MediaState.Paused && gameState != 4 && SharedData.settings != null && SharedData.settings.PlayMusic)
				{
					MediaPlayer.Resume();
				}
				// Neither playing nor paused: start the other track once, unless one is already
				// starting.
				if (MediaPlayer.State != MediaState.Playing && MediaPlayer.State != MediaState.Paused)
				{
					if (SharedData.settings != null && SharedData.settings.PlayMusic)
					{
						if (!this.startingSong)
						{
							currentSong = 1 - currentSong;
							MediaPlayer.Play(backgroundMusic[currentSong].track);
							startingSong = true;
						}

					}
				}
				else if (MediaPlayer.State == MediaState.Playing)
				{
					if (startingSong)
					{
						startingSong = false;
					}
				}
			}
			else
			{
				// The game does not have control of the media player here, so any playing track is
				// stopped.
				if (MediaPlayer.State == MediaState.Playing)
				{
					MediaPlayer.Stop();
				}

			}
			if (Guide.IsVisible && gameState == 1)
			{
				MediaPlayer.Stop();
				gameState = 4;
				Pause();
			}

			switch (gameState)
			{
				case 0:
					//Assign players to controllers
					for (int i = 0; i < (SharedData.keyboardOnly ? 1 : 4); i++)
					{
						// Start from any pad, joined or not, begins play once at least one player
						// has joined.
						if (oldState[i].Buttons.Start == ButtonState.Pressed &&
							states[i].Buttons.Start == ButtonState.Released &&
							playerCount > 0)
						{
							gameMessage.isVisible = false;
							gameState = 1;
						}
						else
						{
							if (states[i].Buttons.A == ButtonState.Released &&
								oldState[i].Buttons.A == ButtonState.Pressed)
							{
								// Joins the pad into the next free slot, so slots fill in order.
								if (this.pID(IntToPlayerIndex(i)) == -1 && playerCount < 4)
								{
									// In trial mode a third join is refused; break leaves the pad
									// loop for this frame and state 5 waits for an A release.
									if (playerCount == 2 && Guide.IsTrialMode)
									{
										gameMessage.messageText = "2 Players maximum in trial version!  Press [A] to continue.";
										gameMessage.isVisible = true;
										gameState = 5;
										break;
									}
									players[playerCount].assigned = true;
									players[playerCount].player = IntToPlayerIndex(i);
									playerCount++;
									// Halves only at the second join, so two to four players all
									// use the 200 px board size.
									if (playerCount == 2)
									{
										drawSize = drawSize / 2;
									}

								}

							}
							// B from any pad leaves the puzzle.
							if (states[i].Buttons.B == ButtonState.Released &&
								oldState[i].Buttons.B == ButtonState.Pressed)
							{
								MediaPlayer.Stop();
								EndLevel();
							}
						}
					}
					break;
				case 1:
					//Update Game
					if (timeSpan.Seconds >= 1)
					{
						// Matches the reset of last at the top of Update, so each whole second is
						// counted once.
						timeRunning += timeSpan.Seconds;
					}

					//Check connectivity
					for (int i = 0; i < playerCount; i++)
					{
						GamePadCapabilities caps = GamePad.GetCapabilities(players[i].player);
						// Also enters state 2 when fewer pads are connected than players; in
						// keyboard-only mode this is skipped.
						if (!(caps.IsConnected) || SharedData.ConnectedControllers < playerCount)
						{
							if (!SharedData.keyboardOnly)
							{
								gameMessage.messageText = "Please reconnect the controller.";
								gameMessage.isVisible = true;
								gameState = 2;
							}
						}
					}

					//Check win condition;
					for (int loop = 0; loop < playerCount; loop++)
					{
						// Counts cells other than the blank that hold their solved rectangle.
						// Slides only move tiles into the blank, and the bottom-right rectangle
						// starts in the blank, so for a grid scrambled here n * n - 1 matches also
						// means the blank is back in the corner.
						int matches = 0;
						for (int i = 0; i < subDivisions; i++)
						{
							for (int j = 0; j < subDivisions; j++)
							{
								if (i != players[loop].pX ||
									j != players[loop].pY)
								{
									if (players[loop].sections[i, j] == originalSections[i, j])
									{
										matches++;
									}
								}
							}
						}

						// Several players can finish on the same frame; each is submitted, and the
						// message names the last one checked.
						if (matches == ((subDivisions * subDivisions) - 1))
						{
							// subDivisions - 3 is the difficulty index passed to the high-score
							// table; with no settings, no best time is kept.
							if (SharedData.settings != null && SharedData.settings.AddHighScore(puzzleID, subDivisions - 3, players[loop].playerName, (int)timeRunning))
							{
								gameMessage.messageText = players[loop].playerName + " has achieved a new high score.  Press [A] to continue.";
							}
							else
							{
								gameMessage.messageText = players[loop].playerName + " has won.  Press [A] to exit.";
							}
							gameMessage.isVisible = true;
							gameState = 3;
						}
					}

					//Check Pause
					for (int i = 0; i < 4; i++)
					{
						// Runs over all four pads: pad i pauses if it belongs to a joined player;
						// otherwise slot i, if assigned, is updated with the input of its own pad.
						if (this.pID(SharedData.IntToPlayerIndex(i)) != -1 &&
							oldState[i].Buttons.Start == ButtonState.Pressed &&
							states[i].Buttons.Start == ButtonState.Released)
						{
							MediaPlayer.Stop();
							gameState = 4;
							Pause();
						}
						else if (players[i].assigned)
						{
							players[i].Update(gameTime, states[PlayerIndexToInt(players[i].player)],
								oldState[PlayerIndexToInt(players[i].player)], subDivisions, originalSections);
						}
					}
					break;
				case 2:
					// Time spent here is not added, since only state 1 adds to timeRunning while
					// last keeps resetting.
					int connected = 0;
					for (int i = 0; i < playerCount; i++)
					{
						GamePadCapabilities caps = GamePad.GetCapabilities(players[i].player);
						if (caps.IsConnected)
						{
							connected++;
						}
					}
					if (connected == playerCount)
					{
						gameMessage.isVisible = false;
						gameState = 1;
					}

					break;
				case 3:
					//Handle winner
					for (int i = 0; i < 4; i++)
					{
						// An A release on any pad ends the level.
						if (states[i].Buttons.A == ButtonState.Released &&
							oldState[i].Buttons.A == ButtonState.Pressed)
						{
							MediaPlayer.Stop();
							EndLevel();
						}
					}

					break;
				case 4:
					//Paused
					for (int i = 0; i < 4; i++)
					{
						// Only a connected pad, or the keyboard standing in for pad one, belonging to
						// a joined player can unpause.
						if ((GamePad.GetState(SharedData.IntToPlayerIndex(i)).IsConnected || SharedData.keyboardOnly) && this.pID(SharedData.IntToPlayerIndex(i)) != -1 &&
							oldState[i].Buttons.Start == ButtonState.Pressed &&
							states[i].Buttons.Start == ButtonState.Released)
						{
							gameMessage.isVisible = false;
							gameState = 1;
							if (SharedData.settings != null && SharedData.settings.PlayMusic && !startingSong)
							{
								MediaPlayer.Resume();
							}
						}
					}
					break;
				case 5:
					//Players clicked OK.  Reset 1st screen.
					for (int i = 0; i < playerCount; i++)
					{
						if (states[i].Buttons.A == ButtonState.Released &&
							oldState[i].Buttons.A == ButtonState.Pressed)
						{
							gameMessage.messageText = "Press [START] to play.";
							gameState = 0;
						}
					}
					break;
				case 6:
					// Assignment after a load: each unassigned slot, in slot order, takes the
					// first pad released on A this frame that no joined slot uses; pID sees a slot
					// as soon as it is assigned, so one press cannot fill two slots.
					int blanks = 0;
					for (int i = 0; i < playerCount; i++)
					{
						if (!players[i].assigned)
						{
							for (int j = 0; j < 4; j++)
							{
								if (states[j].Buttons.A == ButtonState.Released &&
									oldState[j].Buttons.A == ButtonState.Pressed &&
									pID(SharedData.IntToPlayerIndex(j)) == -1)
								{
									players[i].assigned = true;
									players[i].player = SharedData.IntToPlayerIndex(j);
									players[i].soundBank = this.soundBank;
									break;
								}
							}
							if (!players[i].assigned)
							{
								blanks++;
							}
						}
					}
					// Once every slot has a pad, the game waits paused for Start.
					if (blanks == 0)
					{
						gameMessage.messageText = "Press [START] to start the game.";
						gameState = 4;
					}

					break;
			}

			for (int i = 0; i < 4; i++)
			{
				// Stored after the state machine so next frame's edges compare against this frame.
				oldState[i] = states[i].Duplicate();
			}
			// Updates the audio engine once per frame for the cues played through soundBank.
			audioEngine.Update();
			base.Update(gameTime);
		}
		/// <summary>
		/// Draws one slot's board. One player gets a centered 400 px board; two sit side by side
		/// with slot 1 320 px right; three or four form a grid with slots 1 and 3 shifted 320 px
		/// right and slots 2 and 3 245 px down. xx and yy are the board's right and bottom edges,
		/// used to place the name.
		/// </summary>
		private void DrawPlayer(int playerID)
		{
			int x = 0;
			int y = 0;
			switch (playerCount)
			{
				case 1:
					x = viewport.X + (viewport.Width - 400) / 2;
					y = viewport.Y + (viewport.Height - 400) / 2;
					break;
				case 2:
					x = viewport.X + (viewport.Width - 520) / 2;
					y = viewport.Y + (viewport.Height - 200) / 2;
					break;
				default:
					x = viewport.X + (viewport.Width - 520) / 2;
					y = viewport.Y + (viewport.Height - 470) / 2;
					break;
			}
			switch (playerID)
			{
				case 0:
					break;
				case 1:
					x += 320;
					break;
				case 2:
					y += 245;
					break;
				case 3:
					x += 320;
					y += 245;
					break;
			}
			int xx, yy;
			if (playerCount == 1)
			{
				xx = x + 400;
				yy = y + 400;

			}
			else
			{
				xx = x + 200;
				yy = y + 200;
			}
			// The box is drawn at the blank first; the tile loop skips the blank cell, so the box
			// shows there.
			spriteBatch.Draw(box, new Rectangle(x + (players[playerID].pX * drawSize),
				y + (players[playerID].pY * drawSize),
				drawSize,
				drawSize),
				Color.White);

			for (int i = 0; i < subDivisions; i++)
			{
				for (int j = 0; j < subDivisions; j++)
				{
					// Normal view draws from the player's grid; holding Y (drawOriginal) shows the
					// solved picture instead.
					if (!players[playerID].drawOriginal)
					{

						if (i != players[playerID].pX ||
							j != players[playerID].pY)
						{
							spriteBatch.Draw(puzzle, new Rectangle(x + (i * drawSize),
								y + (j * drawSize),
								drawSize,
								drawSize),
								players[playerID].sections[i, j],
								Color.White);
							spriteBatch.Draw(bevel, new Rectangle(x + (i * drawSize),
								y + (j * drawSize),
								drawSize,
								drawSize),
								Color.White);
						}
						if (i == players[playerID].sX &&
							j == players[playerID].sY)
						{
							spriteBatch.Draw(selection,
								new Rectangle(x + (players[playerID].sX * drawSize),
									y + (players[playerID].sY * drawSize),
									drawSize, drawSize), Color.Red);
						}


						if (players[playerID].numbers &&
							(i != players[playerID].pX ||
							j != players[playerID].pY))
						{

							// The number is the solved reading-order position of the rectangle now
							// in this cell, so a solved board reads 1, 2, 3 row by row.
							int number = originalSectionsList.IndexOf(players[playerID].sections[i, j]) + 1;
							// A black copy up and left of the white one gives the number a shadow.
							spriteBatch.DrawString(smallFont, number.ToString(), new Vector2(x + (i * drawSize) + 2,
								y + (j * drawSize)), Color.Black);
							spriteBatch.DrawString(smallFont, number.ToString(), new Vector2(x + (i * drawSize) + 4,
								y + (j * drawSize) + 2), Color.White);
						}
					}
					else
					{
						// Solved view draws every cell, the bottom-right included, but numbers
						// only the others.
						spriteBatch.Draw(puzzle, new Rectangle(x + (i * drawSize),
							y + (j * drawSize),
							drawSize,
							drawSize),
							originalSections[i, j],
							Color.White);
						if (i != subDivisions - 1 ||
							j != subDivisions - 1)
						{
							int number = originalSectionsList.IndexOf(originalSections[i, j]) + 1;
							if (players[playerID].numbers)
							{
								spriteBatch.DrawString(smallFont, number.ToString(), new Vector2(x + (i * drawSize) + 2,
								y + (j * drawSize)), Color.Black);
							}
							if (players[playerID].numbers)
							{
								spriteBatch.DrawString(smallFont, number.ToString(), new Vector2(x + (i * drawSize) + 4,
							y + (j * drawSize) + 2), Color.White);
							}
						}
					}

				}
			}

			// Centers the name horizontally over the board; its top sits half the text height
			// below a point 25 px above the board's bottom edge.
			Vector2 position = font24.MeasureString(players[playerID].playerName);
			position.X = -position.X / 2;
			position.Y = position.Y / 2;
			position.X += (xx + x) / 2;
			position.Y += (yy - 25);

			if (players[playerID].assigned)
			{
				spriteBatch.DrawString(font24, players[playerID].playerName, position,
					Color.White);
			}

		}

		/// <summary>
		/// Background, boards, timer, and the message box drawn last.
		/// </summary>
		public void Draw(GameTime gameTime)
		{
			spriteBatch.Draw(background, new Rectangle(viewport.X + (viewport.Width - background.Width) / 2,
				viewport.Y + (viewport.Height - background.Height) / 2,
				background.Width, background.Height), Color.White);

			for (int i = 0; i < playerCount; i++)
			{
				DrawPlayer(i);
			}
			// Timer shows during play and while waiting for a pad.
			if (gameState == 1 || gameState == 2)
			{
				int minutes = (int)timeRunning / 60;
				int seconds = (int)timeRunning % 60;
				Vector2 position;
				String timeString;
				// Under a minute shows plain seconds; otherwise m:ss, so 125 s reads 2:05.
				switch (minutes)
				{
					case 0:
						timeString = seconds.ToString() + " seconds";
						break;
					default:
						timeString = minutes.ToString() + ":" + seconds.ToString("00");
						break;
				}

				position = smallFont.MeasureString(timeString);
				position.X = (viewport.Width - position.X) / 2;
				// Top of the device's title-safe area, centered within this viewport.
				position.Y = SharedData.dev.Viewport.TitleSafeArea.Y;
				position.X += viewport.X;
				spriteBatch.DrawString(smallFont, timeString, position, Color.White);
			}
			if (gameMessage.isVisible)
			{
				gameMessage.Draw(spriteBatch, viewport);
			}
		}


		/// <summary>
		/// Per-player board: its own tile grid, the blank at (pX, pY), the cursor at (sX, sY), the
		/// pad it reads and its display toggles.
		/// </summary>
		private class SlideBox
		{
			public Rectangle[,] sections;
			public int pX, pY, sX, sY;
			public bool drawOriginal;
			public PlayerIndex player;
			public SoundBank soundBank;
			public bool assigned;
			public bool numbers;

			/// <summary>
			/// Looked up from SharedData on every read, so it follows the profile currently on that
			/// pad.
			/// </summary>
			public string playerName
			{
				get
				{
					return SharedData.GetPlayerName(SharedData.PlayerIndexToInt(player));
				}
			}
			public SlideBox()
			{
				assigned = false;
			}

			/// <summary>
			/// Applies one frame of this player's input: moves the cursor, slides tiles on A,
			/// toggles numbers on X and shows the solved picture while Y is held. Stick moves fire
			/// only when the stick crosses 0.1 since last frame, and D-pad moves on release, so
			/// holding a direction moves one cell.
			/// </summary>
			public void Update(GameTime gameTime, GamePadState2 state, GamePadState2 oldState,
				int subDivisions, Rectangle[,] originalSections)
			{
				if ((state.ThumbSticks.Left.Y > 0.1 && oldState.ThumbSticks.Left.Y <= 0.1) ||
					(state.DPad.Up == ButtonState.Released && oldState.DPad.Up == ButtonState.Pressed))
				{
					// The cursor is clamped to the board, but the blip still plays at the edge.
					if (sY > 0)
					{
						sY = sY - 1;
					}
					if (SharedData.settings != null && SharedData.settings.PlaySound)
					{
						soundBank.PlayCue("Blip");
					}
				}
				else if ((state.ThumbSticks.Left.Y < -0.1 && oldState.ThumbSticks.Left.Y >= -0.1) ||
					(state.DPad.Down == ButtonState.Released && oldState.DPad.Down == ButtonState.Pressed))
				{
					if (sY < subDivisions - 1)
					{
						sY = sY + 1;
					}
					if (SharedData.settings != null && SharedData.settings.PlaySound)
					{
						soundBank.PlayCue("Blip");
					}
				}
				// Horizontal is checked apart from vertical, so one frame can move the cursor
				// diagonally.
				if (state.ThumbSticks.Left.X > 0.1 && oldState.ThumbSticks.Left.X <= 0.1 ||
					(state.DPad.Right == ButtonState.Released && oldState.DPad.Right == ButtonState.Pressed))
				{
					if (sX < subDivisions - 1)
					{
						sX = sX + 1;
					}
					if (SharedData.settings != null && SharedData.settings.PlaySound)
					{
						soundBank.PlayCue("Blip");
					}
				}
				else if (state.ThumbSticks.Left.X < -0.1 && oldState.ThumbSticks.Left.X >= -0.1 ||
					(state.DPad.Left == ButtonState.Released && oldState.DPad.Left == ButtonState.Pressed))
				{
					if (sX > 0)
					{
						sX = sX - 1;
					}
					if (SharedData.settings != null && SharedData.settings.PlaySound)
					{
						soundBank.PlayCue("Blip");
					}
				}

				// Same sliding steps as MoveAlong: tiles between the blank and the cursor shift
				// one cell toward the blank and the blank ends on the cursor; nothing moves when
				// they share neither row nor column.
				if (state.Buttons.A == ButtonState.Released &&
					oldState.Buttons.A == ButtonState.Pressed)
				{
					int hole;
					if (pX == sX)
					{
						if (sY < pY)
						{
							//Player square needs to move up
							for (hole = pY - 1; hole >= sY; hole--)
							{
								sections[pX, pY] = sections[pX, hole];
								pY = hole;
							}
						}
						else if (sY > pY)
						{
							for (hole = pY + 1; hole <= sY; hole++)
							{
								sections[pX, pY] = sections[pX, hole];
								pY = hole;
							}
						}

					}
					else if (pY == sY)
					{
						if (sX < pX)
						{
							//Player square needs to move left
							for (hole = pX - 1; hole >= sX; hole--)
							{
								sections[pX, pY] = sections[hole, pY];
								pX = hole;
							}
						}
						else if (sX > pX)
						{
							for (hole = pX + 1; hole <= sX; hole++)
							{
								sections[pX, pY] = sections[hole, pY];
								pX = hole;
							}
						}
					}
				}
				if (state.Buttons.X == ButtonState.Released && oldState.Buttons.X == ButtonState.Pressed)
				{
					if (numbers == true)
					{
						numbers = false;
					}
					else
					{
						numbers = true;
					}
				}
				// Checked every frame, so the solved view lasts only while Y is held.
				if (state.Buttons.Y == ButtonState.Pressed)
				{
					drawOriginal = true;
				}
				else
				{
					drawOriginal = false;
				}

			}
		}



	}
}
