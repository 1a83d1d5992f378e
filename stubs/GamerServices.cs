// Stand-in for Microsoft.Xna.Framework.GamerServices: the sign-in, guide and marketplace services
// are not rebuilt. Nobody signs in, no guide overlay shows, the storage selector hands out the
// storage replacement at once, and the game is a trial (unpaid) unless a test's own call says not.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }

    public static class Guide
    {
        // Only the tests (through InternalsVisibleTo) may set the game paid.
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible
        {
            get { return false; }
        }

        public static IAsyncResult BeginShowStorageDeviceSelector(int sizeInBytes, int directoryCount,
            AsyncCallback callback, object state)
        {
            // There is one device to choose, so the selection completes at once.
            IAsyncResult result = new SelectorResult(state);
            if (callback != null)
                callback(result);
            return result;
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return new StorageDevice();
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            // There is no marketplace to show here.
        }

        private class SelectorResult : IAsyncResult
        {
            public SelectorResult(object state)
            {
                AsyncState = state;
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    public class Gamer
    {
        // Nobody signs in here.
        public static IEnumerable<SignedInGamer> SignedInGamers
        {
            get { return new SignedInGamer[0]; }
        }

        public string Gamertag { get; set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        public PlayerIndex PlayerIndex { get; set; }
        public bool IsSignedInToLive { get; set; }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; set; }
    }
}
