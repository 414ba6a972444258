using Xunit;

namespace HedgeWizard.Tests
{
    public class SoundTests
    {
        [Fact]
        public void CuesPlayFadeAndUnknownNamesAreTolerated()
        {
            TestGame.Run(game =>
            {
                game.returnToSplashScreen();   // no level's tutorial steering the music
                // The game is shared by the whole run, so this list already holds entries from
                // earlier tests; only the change from this count is checked.
                int exceptions = SoundManager.playNewExceptions.Count;
                SoundRecord burn = game.sounds.ensureSound("Burn");
                burn.playNew(false);
                Assert.True(burn.isPlaying());
                Assert.Equal(exceptions, SoundManager.playNewExceptions.Count);

                game.sounds.ensureSound("noSuchCue").playNew(false);   // no bank holds it: recorded, not thrown
                Assert.Equal(exceptions + 1, SoundManager.playNewExceptions.Count);

                // fading a category in starts its music; fading it out to nothing pauses it
                SoundRecord unpaused = game.sounds.ensureSound(SoundManager.snd_unpaused);
                game.sounds.fadeInCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, true, true);
                // Fades advance per frame, so the state is checked only after enough frames for
                // the fade to finish.
                game.Frames(40);
                Assert.True(unpaused.isPlaying());
                game.sounds.fadeOutCategory(SoundManager.snd_unpaused, SoundManager.snd_unpaused, true);
                game.Frames(40);
                Assert.True(unpaused.isPaused());
                // Stopped so later tests on the same game start with this music silent.
                unpaused.stopAll();
            });
        }
    }
}
