/*
 * Holds a mutable snapshot of gamepad input that can be built from a framework GamePadState or
 * copied from another snapshot. Buttons, D-pad, sticks and triggers live in small nested reference
 * classes, and each constructor creates fresh instances of them, so Duplicate yields a snapshot
 * whose later changes do not reach the original. Unlike the framework struct, every field can be
 * assigned, so code can build or alter input states directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Puzzlix
{
    public class GamePadState2
    {
        /// <summary>
        /// Defaults to true and is not read from the framework state, so a snapshot taken from a
        /// disconnected pad still reports true.
        /// </summary>
        public bool IsConnected = true;
        public GS2Buttons Buttons = new GS2Buttons();
        public GS2DPad DPad = new GS2DPad();
        public GS2Sticks ThumbSticks = new GS2Sticks();
        public GS2Trigger Triggers = new GS2Trigger();

        public GamePadState2() { }
        public GamePadState2(GamePadState original)
        {
            Buttons.A = original.Buttons.A;
            Buttons.B = original.Buttons.B;
            Buttons.X = original.Buttons.X;
            Buttons.Y = original.Buttons.Y;
            Buttons.Start = original.Buttons.Start;
            Buttons.Back = original.Buttons.Back;
            
            DPad.Up = original.DPad.Up;
            DPad.Down = original.DPad.Down;
            DPad.Left = original.DPad.Left;
            DPad.Right= original.DPad.Right;

            Triggers.Left = original.Triggers.Left;
            Triggers.Right = original.Triggers.Right;
            
            ThumbSticks.Left = original.ThumbSticks.Left;
            ThumbSticks.Right = original.ThumbSticks.Right;

        }
        /// <summary>
        /// Copies field by field; ButtonState, Vector2 and float are value types, so no data is
        /// shared with the source snapshot.
        /// </summary>
        public GamePadState2(GamePadState2 original)
        {
            IsConnected = original.IsConnected;
            Buttons.A = original.Buttons.A;
            Buttons.B = original.Buttons.B;
            Buttons.X = original.Buttons.X;
            Buttons.Y = original.Buttons.Y;
            Buttons.Start = original.Buttons.Start;
            Buttons.Back = original.Buttons.Back;

            DPad.Up = original.DPad.Up;
            DPad.Down = original.DPad.Down;
            DPad.Left = original.DPad.Left;
            DPad.Right= original.DPad.Right;

            Triggers.Left = original.Triggers.Left;
            Triggers.Right = original.Triggers.Right;
            
            ThumbSticks.Left = original.ThumbSticks.Left;
            ThumbSticks.Right = original.ThumbSticks.Right;
        }

        public GamePadState2 Duplicate()
        {
            return new GamePadState2(this);
        }

        public class GS2Buttons
        {
            public ButtonState A, B, X, Y, Start, Back;
        }
        public class GS2DPad
        {
            public ButtonState Up, Down, Left, Right;
        }
        public class GS2Sticks
        {
            public Vector2 Left, Right;
            public GS2Sticks()
            {
                // Zero vectors mean both sticks read as centred until a copy overwrites them.
                Left = new Vector2(0, 0);
                Right = new Vector2(0,0);
            }
        }
        public class GS2Trigger
        {
            public float Left, Right;
            public GS2Trigger()
            {
                Left = 0;
                Right = 0;
            }
        }
    }
}
