/*
 * Pairs a playable Song with the artist and title text shown for it; the fields are public and
 * stay as passed in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
namespace Puzzlix
{
    class Track
    {
        public Song track;
        public string artist;
        public string title;
        public Track(Song track, string artist, string title)
        {
            this.track = track;
            this.artist = artist;
            this.title = title;
        }
    }
}
