/*
 * Entry point: creates the game, runs its loop until exit, then disposes it.
 */
namespace Puzzlix
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Puzzlix game = new Puzzlix())
            {
                game.Run();
            }
        }
    }
}
