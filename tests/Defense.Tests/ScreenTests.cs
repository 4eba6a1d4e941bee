using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void IntroHandsOverToTheMenuAfterTenSeconds()
        {
            TestGame game = new TestGame();
            game.Frames(290);
            Assert.Same(game.Intro, game.Screen);
            game.Frames(20);
            Assert.Same(game.Menu, game.Screen);
            game.Unload();
        }
    }
}
