/*
 * Drives the setquality console command through Console.TryRunCommand and checks its effect on the
 * top-left inventory item. Success sets the quality and refills durability. Bad arguments, a
 * missing player or item, or cheats being off leave quality at 1 and print a single line.
 */
using System.Linq;
using Xunit;
using static RelicGear.Tests.Host;

namespace RelicGear.Tests
{
    public class SetQualityTests
    {
        /// <summary>
        /// The sword data built by Play, which the tests read afterwards even when it was never put
        /// in an inventory.
        /// </summary>
        private ItemDrop.ItemData m_item;

        // a player, if any, with an iron sword top-left if any (durability 100 + 50 a level),
        // and a console with cheats on or off
        private Console Play(bool player, bool item, bool cheats = true)
        {
            ObjectDB db = NewGame();
            ItemDrop sword = Weapon(db, "SwordIron", 30, 5);
            sword.m_itemData.m_shared.m_maxDurability = 100;
            sword.m_itemData.m_shared.m_durabilityPerLevel = 50;
            // A fresh ItemData that shares the sword's shared data, with durability 1 so a refill
            // shows. Its quality keeps its default, which the failure tests assert is 1.
            m_item = new ItemDrop.ItemData { m_shared = sword.m_itemData.m_shared, m_durability = 1 };
            if (player) Player.m_localPlayer = new Player();
            if (item) Player.m_localPlayer.m_inventory.m_inventory.Add(m_item);
            return new Console { m_cheat = cheats };
        }

        [Fact]
        public void SetQualityGivesTheTopLeftItemTheQualityAndFullDurability()
        {
            Console console = Play(true, true);
            int announced = 0;
            // Counts inventory change notifications, and exactly one is expected per successful
            // command.
            Player.m_localPlayer.m_inventory.m_onChanged = () => announced++;

            console.TryRunCommand("setquality 7");

            // 100 + 6 * 50
            Assert.Equal(7, m_item.m_quality);
            Assert.Equal(400, m_item.m_durability);
            Assert.Equal(1, announced);
            Assert.Equal("setquality: SwordIron is now quality 7", console.m_lines.Last());
        }

        [Theory]
        [InlineData("setquality", true, true, "usage: setquality <n>")]
        [InlineData("setquality x", true, true, "usage: setquality <n>")]
        [InlineData("setquality 0", true, true, "usage: setquality <n>")]
        [InlineData("setquality 3", true, false, "setquality: top-left slot is empty")]
        [InlineData("setquality 3", false, false, "setquality: no player")]
        public void SetQualityAnswersWhatItCannotDo(string line, bool player, bool item, string reply)
        {
            Console console = Play(player, item);

            console.TryRunCommand(line);

            // The whole output must be just this reply, so a failure prints nothing else.
            Assert.Equal(new[] { reply }, console.m_lines);
            Assert.Equal(1, m_item.m_quality);
        }

        [Fact]
        public void WithoutCheatsTheConsoleRefusesSetQuality()
        {
            Console console = Play(true, true, cheats: false);

            console.TryRunCommand("setquality 7");

            Assert.Equal(new[] { "Cheats are not allowed: setquality" }, console.m_lines);
            Assert.Equal(1, m_item.m_quality);
        }
    }
}
