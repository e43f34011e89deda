// Does the host's part and no more: loads the balancer, applies the user's settings given as
// Property=value, and balances one pool of disks given as NAME:TOTAL:UNPROTECTED:PROTECTED in GB.
using System;
using System.Collections.Generic;
using System.Globalization;
using BalancingPlugin;
using DrivePool.Integration.Info.Balancing;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Sizes are read and printed in decimal gigabytes of 10^9 bytes, so an argument of 100
        /// means 100,000,000,000 bytes.
        /// </summary>
        private const ulong BytesPerGB = 1000000000;

        private static void Main(string[] args)
        {
            var balancer = new Balancer();
            Console.WriteLine("{0} {1}", balancer.Name, balancer.Id);
            Console.WriteLine(balancer.Description);
            Console.WriteLine("High priority: {0}", balancer.DefaultSettings.IsHighPriority);

            BalancerSettingsState settings = null;
            var pool = new List<BalanceStateInfo>();
            foreach (var arg in args)
            {
                // Only an argument that splits into exactly two parts is a setting. Anything else,
                // including a=b=c, is parsed as a disk.
                var setting = arg.Split('=');
                if (setting.Length == 2)
                {
                    // The settings object is created at the first setting argument, so with no
                    // settings the balancer's Setting stays null.
                    settings = settings ?? BalancerSettingsState.Default;
                    // The name must match a public property exactly. An unknown name gives null
                    // here, and the next line then throws.
                    var property = typeof(BalancerSettingsState).GetProperty(setting[0]);
                    property.SetValue(settings, Convert.ChangeType(setting[1], property.PropertyType, CultureInfo.InvariantCulture));
                    continue;
                }

                var disk = arg.Split(':');
                // Each disk gets the list itself, so its moves can reach every disk in the pool,
                // including disks added after it.
                pool.Add(new BalanceStateInfo(pool, disk[0], ulong.Parse(disk[1]) * BytesPerGB,
                    ulong.Parse(disk[2]) * BytesPerGB, ulong.Parse(disk[3]) * BytesPerGB));
            }

            if (settings != null)
            {
                balancer.Setting = settings;
                Console.WriteLine("Overfill limit: {0}", settings.OverfillLimitText);
            }

            Print("Before", pool);
            // Balancing changes the same disk objects in place, so printing the list again shows
            // the result.
            balancer.Balance(pool);
            Print("After", pool);
        }

        private static void Print(string title, IEnumerable<BalanceStateInfo> pool)
        {
            Console.WriteLine();
            Console.WriteLine("{0}: disk, total, used, free, unprotected, protected (GB), used/total", title);
            foreach (var disk in pool)
            {
                // The argument A:1000:100:50 prints 1000.00, 150.00, 850.00, 100.00, 50.00 and
                // 0.1500 in fixed-width columns, with a dot as the decimal point.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-6}{1,10:F2}{2,10:F2}{3,10:F2}{4,10:F2}{5,10:F2}{6,8:F4}",
                    disk.Name, GB(disk.TotalSize), GB(disk.UsedSpace), GB(disk.FreeSpace),
                    GB(disk.UnprotectedPooledFiles), GB(disk.ProtectedPooledFiles), disk.UsedSpace / (double)disk.TotalSize));
            }
        }

        private static double GB(ulong bytes)
        {
            return bytes / (double)BytesPerGB;
        }
    }
}
