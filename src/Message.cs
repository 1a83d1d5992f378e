/*
 * Keeps a line of text with its font, a frame texture and a visibility flag, and draws the text
 * centred in a given rectangle on top of a frame cut from the texture. The frame is three slices
 * of the texture: a 20-pixel left cap, a right cap and a middle strip stretched to the measured
 * text width. All three are drawn at the texture's full height and centred vertically on the text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Puzzlix
{
    class Message
    {
        public Texture2D surround;
        public SpriteFont font;
        public string msg;
        public bool visible;
        
        public Message(Texture2D surround, SpriteFont font, string message)
        {
            this.surround = surround;
            this.msg = message;
            this.visible = false;
            this.font = font;
        }

        public bool isVisible
        {
            get { return visible; }
            set { visible = value; }
        }

        public string messageText
        {
            get { return msg; }
            set { msg = value; }
        }

        public void Draw(SpriteBatch spriteBatch, Rectangle viewport)
        {
            Vector2 len = font.MeasureString(msg);
            int y;

            int lenW = (int)len.X;

            len.X = (viewport.Width - len.X) / 2;
            // The frame top sits half the height difference above the text top. For example, a
            // viewport of 800x600 at the origin, text 40 high and a texture 60 high give a text
            // top of 280 and a frame top of 270.
            y = (int)(surround.Height - len.Y) / 2;
            len.Y = (viewport.Height - len.Y) / 2;
            y = (int)(len.Y) - y;

            len.X = len.X + viewport.X;
            len.Y = len.Y + viewport.Y;
            y += viewport.Y;

            spriteBatch.Draw(surround, new Rectangle((int)len.X - 20, y, 20, surround.Height),
                new Rectangle(0, 0, 20, surround.Height), Color.White);
            spriteBatch.Draw(surround, new Rectangle((int)len.X + lenW, y, 20, surround.Height),
                new Rectangle(210, 0, 26, surround.Height), Color.White);
            spriteBatch.Draw(surround, new Rectangle((int)len.X, y, lenW, surround.Height),
                new Rectangle(60, 0, 80, surround.Height), Color.White);
            spriteBatch.DrawString(font, msg, len, Color.White);
        }
    }
}
