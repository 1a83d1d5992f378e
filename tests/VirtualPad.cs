using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Xunit;

namespace Puzzlix.Tests
{
    /// <summary>
    /// Stand-in for a game pad, for the tests alone: a virtual game controller attached to the SDL
    /// that MonoGame loaded, which MonoGame then reports as a connected pad. Its buttons take the
    /// names of the keys that stand in for them.
    /// </summary>
    sealed class VirtualPad
    {
        // SDL's game controller buttons, in SDL's order.
        static readonly string[] buttons = { "a", "b", "x", "y", "Back", "Guide", "Return", "LeftStick", "RightStick",
            "LeftShoulder", "RightShoulder", "Up", "Down", "Left", "Right" };

        readonly IntPtr joystick;
        public int Index;

        static VirtualPad()
        {
            NativeLibrary.SetDllImportResolver(typeof(VirtualPad).Assembly, (name, assembly, path) =>
                (IntPtr)typeof(Game).Assembly.GetType("Sdl").GetField("NativeLibrary").GetValue(null));
        }

        public VirtualPad()
        {
            // Type 1 is a game controller; with no axes, its sticks and triggers rest at zero.
            joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 0, buttons.Length, 0));
            Assert.NotEqual(IntPtr.Zero, joystick);
        }

        public void Set(string key, bool down)
        {
            int button = Array.IndexOf(buttons, key);
            Assert.True(button >= 0, key + " is no button");
            Assert.Equal(0, SDL_JoystickSetVirtualButton(joystick, button, (byte)(down ? 1 : 0)));
        }

        /// <summary>
        /// Unplugs the pad. Its player index is also SDL's device index while no pad has been
        /// unplugged before it.
        /// </summary>
        public void Detach()
        {
            Assert.Equal(0, SDL_JoystickDetachVirtual(Index));
        }

        [DllImport("SDL2")]
        static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);

        [DllImport("SDL2")]
        static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport("SDL2")]
        static extern int SDL_JoystickDetachVirtual(int deviceIndex);

        [DllImport("SDL2")]
        static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    }
}
