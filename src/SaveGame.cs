/*
 * Serializable record of an in-progress puzzle game: per-player data in parallel arrays, the game
 * settings, the save time and a screenshot held as a string.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace Puzzlix
{
    [Serializable()]
    public class SaveGame
    {
        public Rectangle[][][] Sections;
        public string[] playerNames;
        public PlayerIndex[] playerIndices;
        public Vector4[] positions;
        public int subDivisions, puzzleID, players, time;
        public string screenshot;
        public DateTime saved;
        public SaveGame() { }
        ~SaveGame() { }
        /// <summary>
        /// Sizes each per-player array to the player count; Sections gets only its outer level, so
        /// each player's inner arrays must be assigned before use, and saved and screenshot are
        /// left for the caller to fill.
        /// </summary>
        public void Setup(int puzzleID, int subDivisions, int players, int time)
        {
            this.Sections = new Rectangle[players][][];
            this.playerNames = new string[players];
            this.positions = new Vector4[players];
            this.playerIndices = new PlayerIndex[players];
            this.players = players;
            this.puzzleID = puzzleID;
            this.subDivisions = subDivisions;
            this.time = time;
        }
        public void SetScreenshot(Texture2D screenie)
        {
            this.screenshot = SharedData.TextureToString(screenie);
        }
    }
}
