using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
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
        public static void NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "puzzlix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Guide.IsTrialMode = true;
        }

        /// <summary>
        /// Leaves the game with no settings, as while the storage selector waits for a choice. It
        /// runs between two frames, the way MonoGame runs the GPU work of other threads.
        /// </summary>
        public static void NoSettingsYet()
        {
            Action wait = () =>
            {
                SharedData.settingsRes = new Task(() => { });
                SharedData.gameSettings = null;
                SharedData.settings = null;
            };
            typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")
                .GetMethod("BlockOnUIThread", BindingFlags.Static | BindingFlags.NonPublic, new[] { typeof(Action) })
                .Invoke(null, new object[] { wait });
        }

        public static string SettingsFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "SavedGames", "Puzzlix", "settings.dat"); }
        }

        public Puzzlix Game;
        // When set, presses go to this pad in place of the keyboard.
        public VirtualPad Pad;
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
        /// A press and release: held until the menu or puzzle that reads input has stored the
        /// button as pressed, then let go.
        /// </summary>
        public void Press(string key)
        {
            object reader = State == 1 ? Puzzle : Menu;
            int slot = Pad == null ? 0 : Pad.Index;
            Set(key, true);
            WaitFor(() =>
            {
                GamePadState2 seen = Get<GamePadState2[]>(reader, "oldState")[slot];
                if (seen == null)
                    return false;
                object group = key.Length == 1 || key == "Return" ? (object)seen.Buttons : seen.DPad;
                return (ButtonState)Get(group, key == "Return" ? "Start" : key.Length == 1 ? key.ToUpper() : key) == ButtonState.Pressed;
            });
            Set(key, false);
            Thread.Sleep(80);
        }

        /// <summary>
        /// Holds a key until the game shows that it acted on it, as a player watching the screen
        /// would; the menu steps only on some frames.
        /// </summary>
        public void HoldUntil(string key, Func<bool> done)
        {
            Set(key, true);
            try
            {
                WaitFor(done);
            }
            finally
            {
                Set(key, false);
                Thread.Sleep(80);
            }
        }

        /// <summary>
        /// Steps the menu selection to the item with that text and presses [A] on it.
        /// </summary>
        public void Choose(string text)
        {
            WaitFor(() => Array.IndexOf(Items, text) >= 0);
            int target = Array.IndexOf(Items, text);
            while (SelItem != target)
            {
                int from = SelItem;
                HoldUntil("Down", () => SelItem != from);
            }
            Press("a");
        }

        public int PuzzleState { get { return Get<int>(Puzzle, "gameState"); } }

        public object Board(int player)
        {
            return ((Array)Get(Puzzle, "players")).GetValue(player);
        }

        /// <summary>
        /// Start Game, then the difficulty, then the picture, from the main menu.
        /// </summary>
        public void OpenPuzzle(string difficulty, int picture)
        {
            Choose("Start Game");
            Choose(difficulty);
            Choose("Puzzle " + picture);
            WaitFor(() => State == 1 && Puzzle != null);
        }

        /// <summary>
        /// Joins with [A] and begins with [START].
        /// </summary>
        public void JoinAndBegin()
        {
            Press("a");
            WaitFor(() => Get<int>(Puzzle, "playerCount") == 1);
            Press("Return");
            WaitFor(() => PuzzleState == 1);
        }

        public void SelectCell(object board, int x, int y)
        {
            while (Get<int>(board, "sX") != x)
            {
                int from = Get<int>(board, "sX");
                Press(from < x ? "Right" : "Left");
                WaitFor(() => Get<int>(board, "sX") != from);
            }
            while (Get<int>(board, "sY") != y)
            {
                int from = Get<int>(board, "sY");
                Press(from < y ? "Down" : "Up");
                WaitFor(() => Get<int>(board, "sY") != from);
            }
        }

        /// <summary>
        /// Plays the first board to its solved layout, one tile a move: the shortest way is found
        /// breadth first, then each move selects the tile beside the hole and presses [A].
        /// </summary>
        public void PlayToWin()
        {
            object board = Board(0);
            int n = Get<int>(Puzzle, "subDivisions");
            Rectangle[,] original = Get<Rectangle[,]>(Puzzle, "originalSections");
            Rectangle[,] sections = Get<Rectangle[,]>(board, "sections");
            char hole = (char)('a' + n * n - 1);
            char[] start = new char[n * n];
            for (int k = 0; k < n * n; k++)
                for (int cell = 0; cell < n * n; cell++)
                    if (sections[cell % n, cell / n] == original[k % n, k / n])
                        start[cell] = (char)('a' + k);
            start[Get<int>(board, "pY") * n + Get<int>(board, "pX")] = hole;

            string goal = new string(Enumerable.Range(0, n * n).Select(k => (char)('a' + k)).ToArray());
            Dictionary<string, string> from = new Dictionary<string, string>();
            Queue<string> queue = new Queue<string>();
            from[new string(start)] = null;
            queue.Enqueue(new string(start));
            while (!from.ContainsKey(goal))
            {
                string layout = queue.Dequeue();
                int h = layout.IndexOf(hole);
                foreach (int t in new[] { h - n, h + n, h % n > 0 ? h - 1 : -1, h % n < n - 1 ? h + 1 : -1 })
                {
                    if (t < 0 || t >= n * n)
                        continue;
                    char[] next = layout.ToCharArray();
                    next[h] = next[t];
                    next[t] = hole;
                    if (from.TryAdd(new string(next), layout))
                        queue.Enqueue(new string(next));
                }
            }
            List<int> moves = new List<int>();
            for (string layout = goal; from[layout] != null; layout = from[layout])
                moves.Insert(0, layout.IndexOf(hole));

            foreach (int cell in moves)
                Slide(board, cell % n, cell / n);
        }

        /// <summary>
        /// Selects the cell and presses [A], which slides the tiles up to it into the hole.
        /// </summary>
        public void Slide(object board, int x, int y)
        {
            SelectCell(board, x, y);
            Press("a");
            WaitFor(() => Get<int>(board, "pX") == x && Get<int>(board, "pY") == y);
        }

        /// <summary>
        /// Attaches a pad and waits until the game counts it.
        /// </summary>
        public VirtualPad AttachPad()
        {
            int connected = SharedData.ConnectedControllers;
            // MonoGame gives a new pad the lowest free player index.
            Pad = new VirtualPad { Index = connected };
            WaitFor(() => SharedData.ConnectedControllers == connected + 1 && !SharedData.keyboardOnly);
            return Pad;
        }

        void Set(string key, bool down)
        {
            if (Pad != null)
                Pad.Set(key, down);
            else
                Xdo((down ? "keydown " : "keyup ") + key);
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
