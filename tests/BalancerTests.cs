/*
 * Runs the balancer over a fresh three-disk pool for each test, passing settings as a plain
 * object, and checks what the disks hold afterwards. The tests cover equalizing by free space,
 * used space or fill ratio, which mode wins when several are on, which file types move, the
 * overfill limit, and the change notice for the overfill text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Info.Balancing;
using Xunit;

namespace BalancingPlugin.Tests
{
    public class BalancerTests
    {
        private const ulong GB = 1000000000;

        /// <summary>
        /// A new list is needed each time because balancing changes the disks in place. A holds 150
        /// of 1000 GB, B 700 of 1000 and C 800 of 2000, for 1650 used and 2350 free in all.
        /// </summary>
        private static List<BalanceStateInfo> Pool()
        {
            var pool = new List<BalanceStateInfo>();
            pool.Add(new BalanceStateInfo(pool, "A", 1000 * GB, 100 * GB, 50 * GB));
            pool.Add(new BalanceStateInfo(pool, "B", 1000 * GB, 600 * GB, 100 * GB));
            pool.Add(new BalanceStateInfo(pool, "C", 2000 * GB, 600 * GB, 200 * GB));
            return pool;
        }

        /// <summary>
        /// Setting is typed object, so tests can hand over null or a value that is not a settings
        /// state.
        /// </summary>
        private static List<BalanceStateInfo> Balance(object setting)
        {
            var pool = Pool();
            new Balancer { Setting = setting }.Balance(pool);
            return pool;
        }

        /// <summary>
        /// Only one of the three mode flags is turned on, and any other mode string turns all three
        /// off.
        /// </summary>
        private static BalancerSettingsState Settings(string mode)
        {
            var settings = BalancerSettingsState.Default;
            settings.EqualizeByUsedSpace = mode == "used";
            settings.EqualizeByFreeSpace = mode == "free";
            settings.EqualizeByPercent = mode == "percent";
            return settings;
        }

        /// <summary>
        /// Each disk is compared with the first one. A tolerance of 10 bytes allows for rounding
        /// when a ratio times a size is cast to ulong.
        /// </summary>
        private static void AssertAllEqual(IEnumerable<BalanceStateInfo> pool, Func<BalanceStateInfo, double> measure, double tolerance)
        {
            double first = measure(pool.First());
            Assert.All(pool, disk => Assert.InRange(measure(disk), first - tolerance, first + tolerance));
        }

        [Fact]
        public void FreeSpaceModeIsTheDefault()
        {
            // Equal free space works out to about 783.33 GB per disk, which gives A and B 216.67
            // GB used and C 1216.67 GB used.
            AssertAllEqual(Balance(null), disk => disk.FreeSpace, 10);
            AssertAllEqual(Balance("not a settings state"), disk => disk.FreeSpace, 10);
        }

        [Fact]
        public void UsedSpaceModeEqualizesUsedSpace()
        {
            // Equal used space means 550 GB on each disk.
            AssertAllEqual(Balance(Settings("used")), disk => disk.UsedSpace, 10);
        }

        [Fact]
        public void PercentModeEqualizesFillRatio()
        {
            // 1650 of 4000 GB is 0.4125, so A and B should hold 412.5 GB and C 825 GB.
            AssertAllEqual(Balance(Settings("percent")), disk => disk.UsedSpace / (double)disk.TotalSize, 1e-9);
        }

        [Fact]
        public void UsedSpaceWinsOverFreeSpaceAndFreeSpaceOverPercent()
        {
            var settings = Settings("used");
            settings.EqualizeByFreeSpace = true;
            settings.EqualizeByPercent = true;
            AssertAllEqual(Balance(settings), disk => disk.UsedSpace, 10);

            settings.EqualizeByUsedSpace = false;
            // Once used space is off, free space must win over percent, which is still on.
            AssertAllEqual(Balance(settings), disk => disk.FreeSpace, 10);
        }

        [Theory]
        [InlineData("used", false, false)]
        [InlineData("used", true, false)]
        [InlineData("used", false, true)]
        [InlineData("free", false, false)]
        [InlineData("free", true, false)]
        [InlineData("free", false, true)]
        [InlineData("percent", false, false)]
        [InlineData("percent", true, false)]
        [InlineData("percent", false, true)]
        public void OnlySelectedFileTypesMove(string mode, bool unprotected, bool @protected)
        {
            var settings = Settings(mode);
            settings.EqualizeUnprotected = unprotected;
            settings.EqualizeProtected = @protected;
            var before = Pool();
            var after = Balance(settings);

            // Comparing by index relies on Pool() adding the disks in the same order every time.
            var disks = Enumerable.Range(0, before.Count);
            // With neither type selected, no figure may change on any disk.
            Assert.Equal(unprotected, disks.Any(i => after[i].UnprotectedPooledFiles != before[i].UnprotectedPooledFiles));
            Assert.Equal(@protected, disks.Any(i => after[i].ProtectedPooledFiles != before[i].ProtectedPooledFiles));
        }

        [Fact]
        public void OverfillLimitStopsAReceivingDisk()
        {
            var settings = Settings("free");
            settings.OverfillLimitSliderValue = 50;
            // C would receive up to 1216.67 GB used, but a limit of 50 stops it at 1000 of its
            // 2000 GB.
            var disk = Balance(settings)[2];

            Assert.Equal(0.5, disk.UsedSpace / (double)disk.TotalSize, 9);
        }

        [Fact]
        public void ChangingASettingAnnouncesOverfillLimitText()
        {
            var settings = BalancerSettingsState.Default;
            var announced = new List<string>();
            // The handler is attached before the change so that it records the notice.
            settings.PropertyChanged += (sender, e) => announced.Add(e.PropertyName);

            settings.OverfillLimitSliderValue = 85;

            Assert.Contains("OverfillLimitText", announced);
            Assert.Equal("85%", settings.OverfillLimitText);
        }
    }
}
