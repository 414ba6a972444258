/*
 * Keeps the single game of the run on one background thread and runs test code there. Run queues a
 * delegate and blocks until the thread has run it. The first call creates the game and runs one
 * frame before the test's code. Exceptions are captured on that thread and rethrown to the caller
 * with their original stack. The extension methods then drive frames, level starts and key events
 * on the same thread. Test parallelisation is off, so one Run is queued at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using GUISystem;
using Microsoft.Xna.Framework.Storage;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HedgeWizard.Tests
{
    /// <summary>
    /// The one game of the test run (MonoGame allows one), on a thread of its own: its GL context belongs to the thread
    /// that created it. Progress is saved in a fresh folder.
    /// </summary>
    static class TestGame
    {
        /// <summary>
        /// Queue of work for the game thread, run in the order added.
        /// </summary>
        static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();
        /// <summary>
        /// Created in the first Run and used only on the game thread.
        /// </summary>
        static HedgeWizard s_game;

        static TestGame()
        {
            // Saves go to a new temporary folder, so progress from earlier runs cannot leak in.
            StorageDevice.RootDirectory = Directory.CreateTempSubdirectory("hedgewizard-save").FullName;
            // GetConsumingEnumerable waits while the queue is empty. IsBackground lets the process
            // end with the thread still waiting.
            new Thread(() => { foreach (Action action in s_work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        }

        public static void Run(Action<HedgeWizard> action)
        {
            Run<object>(game => { action(game); return null; });
        }

        public static T Run<T>(Func<HedgeWizard, T> func)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                s_work.Add(() =>
                {
                    try
                    {
                        // Creating the game on this thread ties its GL context to it. One frame
                        // runs before any test's code.
                        if (s_game == null)
                        {
                            s_game = new HedgeWizard();
                            s_game.RunOneFrame();
                        }
                        result = func(s_game);
                    }
                    catch (Exception e)
                    {
                        // Caught rather than thrown, so the worker loop keeps serving later Runs.
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    // Set after the catch, so the waiting caller is released on failure too.
                    done.Set();
                });
                // The caller reads result and error only after this wait, once the game thread has
                // written them.
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Frames(this HedgeWizard game, int count)
        {
            for (int i = 0; i < count; i++)
                game.RunOneFrame();
        }

        /// <summary>Starts the level afresh, as the menu does, and builds its world graph.</summary>
        public static void StartLevel(this HedgeWizard game, int level)
        {
            game.initNewGame(level, null, HedgeWizard.newGameType.freshStart);
            game.FinishCreation();
        }

        /// <summary>Runs frames until the world graph is built.</summary>
        public static void FinishCreation(this HedgeWizard game)
        {
            // Capped at 200 frames, so a creation phase that never ends returns instead of
            // hanging.
            for (int i = 0; i < 200 && game.inCreationPhase(); i++)
                game.RunOneFrame();
        }

        public static void Hold(GuiKeys key)
        {
            // Only key-down is sent, so the key stays held until Release.
            GUI.SendKeyDownEvent(new KeyEvent(FocusStream.Keyboard, key, KeyModifierEnum.None));
        }

        public static void Release(GuiKeys key)
        {
            GUI.SendKeyUpEvent(new KeyEvent(FocusStream.Keyboard, key, KeyModifierEnum.None));
        }

        public static void Press(GuiKeys key, FocusStream stream = FocusStream.Keyboard)
        {
            // Down, press and up, in that order, on the keyboard stream unless another is given.
            GUI.SendKeyDownEvent(new KeyEvent(stream, key, KeyModifierEnum.None));
            GUI.SendKeyPressEvent(new KeyPressEvent(stream, key, KeyModifierEnum.None));
            GUI.SendKeyUpEvent(new KeyEvent(stream, key, KeyModifierEnum.None));
        }
    }
}
