// A stand-in for XNA Framework 3.1: stands for the Xbox LIVE sign-in and store services, which are
// not rebuilt. Nobody is signed in, the game is in trial mode, and a message box is printed to
// standard output and answered at once with its focus button.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Alert = 3,
    }

    /// <summary>
    /// Does nothing each frame; XNA's component keeps the gamer services updated.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }

    public class GamerPrivileges
    {
        internal GamerPrivileges()
        {
        }

        public bool AllowPurchaseContent { get; internal set; }
    }

    public abstract class Gamer
    {
        private static readonly SignedInGamerCollection signedInGamers =
            new SignedInGamerCollection(new List<SignedInGamer>());

        internal Gamer()
        {
        }

        public string Gamertag { get; internal set; }

        /// <summary>Always empty: nobody signs in.</summary>
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }
    }

    public sealed class SignedInGamer : Gamer
    {
        internal SignedInGamer()
        {
            Privileges = new GamerPrivileges();
        }

        public PlayerIndex PlayerIndex { get; internal set; }
        public GamerPrivileges Privileges { get; private set; }
    }

    public sealed class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> list) : base(list)
        {
        }

        /// <summary>The gamer signed in on that pad, or null.</summary>
        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer gamer in this)
                    if (gamer.PlayerIndex == index)
                        return gamer;
                return null;
            }
        }
    }

    public static class Guide
    {
        private static readonly object sync = new object();
        private static MessageBoxResult openBox;

        static Guide()
        {
            // Defaults to true here, while XNA's SimulateTrialMode starts false.
            SimulateTrialMode = true;
        }

        /// <summary>What IsTrialMode answers; true (unpaid) unless a test sets it otherwise.</summary>
        public static bool SimulateTrialMode { get; set; }

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        /// <summary>True only while a message box is open (from BeginShowMessageBox to EndShowMessageBox).</summary>
        public static bool IsVisible
        {
            // ShowSignIn never makes the Guide visible here, unlike XNA, where the sign-in pane
            // does.
            get { lock (sync) return openBox != null; }
        }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            List<string> buttonList = new List<string>(buttons);
            MessageBoxResult result = new MessageBoxResult(state, focusButton);
            lock (sync)
            {
                if (openBox != null)
                    throw new InvalidOperationException("The Guide is already visible.");
                openBox = result;
            }
            Console.WriteLine("[Guide message box] " + title + Environment.NewLine + text +
                              Environment.NewLine + "Buttons: " + string.Join(" | ", buttonList.ToArray()));

            Thread worker = new Thread(() =>
            {
                result.Complete();
                if (callback != null)
                    callback(result);
            });
            worker.IsBackground = true;
            worker.Start();
            return result;
        }

        /// <summary>Returns the answer (the focus button) and closes the message box.</summary>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            MessageBoxResult box = result as MessageBoxResult;
            if (box == null)
                throw new ArgumentException("Not a result of BeginShowMessageBox.", "result");
            box.AsyncWaitHandle.WaitOne();
            lock (sync)
            {
                if (openBox == box)
                    openBox = null;
            }
            return box.Answer;
        }

        /// <summary>Signs nobody in.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            Console.WriteLine("[Guide sign-in] nobody signs in");
        }

        /// <summary>Sells nothing.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        private sealed class MessageBoxResult : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            private readonly int focusButton;

            internal MessageBoxResult(object state, int focusButton)
            {
                AsyncState = state;
                this.focusButton = focusButton;
            }

            internal int? Answer { get; private set; }

            internal void Complete()
            {
                // The answer is always the focus button, even one out of range; XNA gives the
                // button the user picks, or null when the box is cancelled.
                Answer = focusButton;
                done.Set();
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return done.WaitOne(0); } }
        }
    }
}
