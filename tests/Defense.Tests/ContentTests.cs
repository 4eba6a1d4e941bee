/*
 * Starts a test game, waits for its loaders, then checks the entity factory: every listed name
 * must have a model, and the second list must also build an instance.
 */
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    public class ContentTests
    {
        [Fact]
        public void BothLoadersRegisterEveryEntityType()
        {
            TestGame game = new TestGame();
            game.WaitForLoaders();
            // These names are only checked for a model, not for an instance from Get.
            foreach (string name in new[] { "Snow", "IceSheet", "SpawnPoints", "LongWall", "SkinnyWall", "Grid", "Light", "Laser" })
            {
                Assert.NotNull(EntityFactory.Instance.GetModel(name));
            }
            foreach (string name in new[] { "Enemy", "Boss1", "Spinner", "Boss2", "MortarShot", "Mortar", "Skull", "Flammer", "Boss3", "FinalBoss",
                                            "Turret", "Weapon", "HealShot", "Core", "Decoy" })
            {
                Assert.NotNull(EntityFactory.Instance.GetModel(name));
                Assert.NotNull(EntityFactory.Instance.Get(name));
            }
            Assert.IsType<Enemy>(EntityFactory.Instance.Get("Enemy"));
            // "Drop" is in neither list, so only its instance type is checked here.
            Assert.IsType<Drop>(EntityFactory.Instance.Get("Drop"));
            Assert.IsType<Core>(EntityFactory.Instance.Get("Core"));
            game.Unload();
        }
    }
}
