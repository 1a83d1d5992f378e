using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Puzzlix
{
    /// <summary>
    /// Template for puzzles. Should be imlemented in every new Puzzle class.
    /// </summary>
    class PuzzleTemplate : IDisposable
    {
        // Graphic and content
        protected ContentManager content;
        protected SpriteBatch spriteBatch;
        protected Rectangle viewport;

        // Collision detection
        protected GamePadState2[] oldState;
        protected bool setStates;

        public event LevelEnd LevelEnd;

        /// <summary>
        /// Construtor for the base puzzle. passes shared parameters like spriteBatch, viewport and services.
        /// </summary>
        /// <param name="spriteBatch"></param>
        /// <param name="viewport"></param>
        /// <param name="services"></param>
        public PuzzleTemplate(SpriteBatch spriteBatch, Rectangle viewport, IServiceProvider services)
        {
            this.spriteBatch = spriteBatch;
            this.viewport = viewport;

            // Each level owns its own ContentManager, so unloading it releases only this level's
            // assets and never those of other levels.
            content = new ContentManager(services);
            content.RootDirectory = "Content";

            // One slot per controller, indexed by player, holding the previous frame's input for
            // edge detection.
            oldState = new GamePadState2[4];
            // False until the first states are stored, so the first frame has no previous input to
            // compare against.
            setStates = false;
        }

        /// <summary>
        /// Invoking the LevelEnd event and therefore ending the Level because of the Event
        /// </summary>
        protected void EndLevel()
        {
            // Throws NullReferenceException if no handler has subscribed to LevelEnd.
            this.LevelEnd();
        }

        /// <summary>
        /// Disposes the level's resources. The game calls it on its own thread when it drops the
        /// level, so loaded content does not stay in memory until collection.
        /// </summary>
        public virtual void Dispose()
        {
            content.Unload();
            content.Dispose();
        }

        /// <summary>
        /// The update method of every puzzle class. Contains update logic.
        /// </summary>
        /// <param name="gameTime"></param>
        public virtual void Update(GameTime gameTime) { }

      


        protected void StoreOldState()
        {
            
        }


        /// <summary>
        /// The Draw method of every Puzzle class. Contains draw logic.
        /// </summary>
        /// <param name="gameTime"></param>
        public virtual void Draw(GameTime gameTime) { }
        
    }
}
