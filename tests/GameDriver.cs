using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Puzzlix.Tests
{
    /// <summary>
    /// Runs the real game with its own loop on one long-lived thread (MonoGame keeps the first
    /// thread that touches it as its UI thread), and presses keys on its window with xdotool.
    /// </summary>
    sealed class GameDriver : IDisposable
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static GameDriver()
        {
            Thread thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Points the home folder, and so the storage device, at an empty folder and sets the
        /// trial back on.
        /// </summary>
        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "puzzlix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Guide.IsTrialMode = true;
            return home;
        }

        public static string SettingsFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "SavedGames", "Puzzlix", "settings.dat"); }
        }

        public Puzzlix Game;
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        Exception failure;

        public GameDriver()
        {
            work.Add(() =>
            {
                try
                {
                    using (Game = new Puzzlix())
                        Game.Run();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // MonoGame queues the disposed game's GL context for deletion by the next game's
                // loop, after SDL has shut down, which crashes it; the context is gone already.
                ((IList)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                ended.Set();
            });
            try
            {
                WaitFor(() => failure != null || (Game != null && Get(Game, "menu") != null && Get<int>(Game, "gameState") == 0), 30);
                Assert.Null(failure);
                Xdo("search --sync --onlyvisible --name \"^" + Game.Window.Title + "$\" windowfocus --sync %@");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public bool Ended
        {
            get { return ended.Wait(TimeSpan.FromSeconds(10)); }
        }

        public void Dispose()
        {
            if (!ended.IsSet)
                Game.Exit();
            ended.Wait(TimeSpan.FromSeconds(30));
            Assert.Null(failure);
        }

        public object Menu { get { return Get(Game, "menu"); } }
        public object Puzzle { get { return Get(Game, "puzzle"); } }
        public int State { get { return Get<int>(Game, "gameState"); } }
        public object Top { get { return ((IEnumerable)Get(Menu, "currentMenu")).Cast<object>().First(); } }
        public int SelItem { get { return Get<int>(Top, "selItem"); } }
        public string[] Items { get { return ((IEnumerable)Get(Top, "subitems")).Cast<object>().Select(i => Get<string>(i, "Text")).ToArray(); } }
        public Message MenuMessage { get { return Get<Message>(Menu, "gameMessage"); } }

        public static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                    return f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static T Get<T>(object o, string name)
        {
            return (T)Get(o, name);
        }

        public static void WaitFor(Func<bool> done, double seconds = 5)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for the game");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A press and release, held long enough for the game to read both.
        /// </summary>
        public void Press(string key, int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Xdo("keydown " + key);
                Thread.Sleep(80);
                Xdo("keyup " + key);
                Thread.Sleep(80);
            }
        }

        /// <summary>
        /// Holds a key until the game shows that it acted on it, as a player watching the screen
        /// would; the menu steps only on some frames.
        /// </summary>
        public void HoldUntil(string key, Func<bool> done)
        {
            Xdo("keydown " + key);
            try
            {
                WaitFor(done);
            }
            finally
            {
                Xdo("keyup " + key);
                Thread.Sleep(80);
            }
        }

        /// <summary>
        /// Steps the menu selection to the item with that text and presses [A] on it.
        /// </summary>
        public void Choose(string text)
        {
            int target = Array.IndexOf(Items, text);
            Assert.True(target >= 0, text + " is not in the menu");
            while (SelItem != target)
            {
                int from = SelItem;
                HoldUntil("Down", () => SelItem != from);
            }
            Press("a");
        }

        static void Xdo(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
