/*
 * Spreads pooled files over the storage units so that each unit's used space, free space or fill
 * percentage moves toward the pool average, as chosen in the settings. Balance reads a
 * BalancerSettingsState and sends the units to one of three equalize methods. Each method works
 * out a pool-wide target, then visits the units in order. For each unit it computes a fill ratio
 * for unprotected and then protected files and passes it to MoveFiles, capped at the overfill
 * limit. Units already visited are added to a list that is handed to each later MoveFiles call as
 * units to exclude. BalancerSettingsState holds the choices and notifies on every property when
 * one changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DrivePool.Integration;
using DrivePool.Integration.Balancing;
using DrivePool.Integration.Extensions;
using DrivePool.Integration.Info.Balancing;
using Math = System.Math;

namespace BalancingPlugin
{
    public class Balancer : BalancerBase
    {
        /// <summary>
        /// Built from a fixed literal, so the same Guid comes back on every call.
        /// </summary>
        public override Guid Id
        {
            get { return new Guid("{E90F1D44-D14F-443B-A172-52EA1407D019}"); }
        }

        public override string Name
        {
            get { return "Disk Space Equalizer"; }
        }

        public override string Description
        {
            get { return "Ensures that file distribution is equalized across all the disks."; }
        }

        public override void Balance(IEnumerable<BalanceStateInfo> balanceStates)
        {
            // The as cast yields null when Setting is missing or of another type, and the defaults
            // then apply. Under those defaults only EqualizeByFreeSpace is set, so free space is
            // the mode used.
            var settings = Setting as BalancerSettingsState ?? BalancerSettingsState.Default;

			//balance the disks:
            if (settings.EqualizeByUsedSpace)
                EqualizeByUsedSpace(balanceStates, settings);
            else if (settings.EqualizeByFreeSpace)
                EqualizeByFreeSpace(balanceStates, settings);
            else if (settings.EqualizeByPercent)
                EqualizeByPercent(balanceStates, settings);
        }

        private void EqualizeByUsedSpace(IEnumerable<BalanceStateInfo> balanceStates, BalancerSettingsState settings)
        {
            // Both file kinds are off, so no MoveFiles call could happen.
            if (!settings.EqualizeUnprotected && !settings.EqualizeProtected)
                return;

            // Collects the units this loop has already handled. Each later MoveFiles call gets it
            // as ExcludeStorageUnits.
            var targetsDone = new List<BalanceStateInfo>();

            // balanceStates is summed, counted and then looped over, so it must give the same
            // units each time it is enumerated. The long division truncates: used 100, 200 and 301
            // bytes give 601 / 3 = 200. With no units, Count() is zero and the long division
            // throws.
            long amountToFillTo = (long)balanceStates.Sum(bs => bs.UsedSpace) / balanceStates.Count();

            foreach (var targetStorageUnit in balanceStates)
            {
                //exclude target as well as all from which we've already moved stuff
                var options = new BalanceStateInfo.MoveOptions
                {
                    ExcludeStorageUnits = targetsDone,
                    MaximumFillRatio = settings.OverfillLimit
                };

                // Positive when the unit holds less than the average and needs files, negative
                // when it holds more.
                long amountDiff = amountToFillTo - (long)targetStorageUnit.UsedSpace;
                // Turns the byte gap into a share of this unit's size. A gap of 100 on a unit of
                // 1000 gives 0.1.
                double amountFillRatio = (double)amountDiff / targetStorageUnit.TotalSize;

                // Add Unprotected
                if (settings.EqualizeUnprotected && Math.Abs(amountDiff) > 10) // If there's more than 10 bytes to move...
                {
                    // Starts from the share of the unit that unprotected pooled files fill now,
                    // then adds the gap. Example: 50 of 1000 is 0.05, and adding 0.1 gives 0.15.
                    double modifier = (double)targetStorageUnit.UnprotectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    // Only the top is capped. A negative gap can push the modifier below the
                    // current share or below zero, and that value is passed through unchanged.
                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Unprotected, maximumFillRatio: modifier, options: options);
                }


                // Add Protected
                amountDiff = amountToFillTo - (long)targetStorageUnit.UsedSpace; // Recalculate, maybe unnecessary
                // The gap is measured again from UsedSpace as read after the unprotected pass, not
                // reused from the first step.
                amountFillRatio = (double)amountDiff / targetStorageUnit.TotalSize;
                if (settings.EqualizeProtected && Math.Abs(amountDiff) > 10) // If there's more than 10 bytes to move...
                {
                    double modifier = (double)targetStorageUnit.ProtectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Protected, maximumFillRatio: modifier, options: options);
                }

                //add to list of done targets
                targetsDone.Add(targetStorageUnit);
            }
        }

        private void EqualizeByFreeSpace(IEnumerable<BalanceStateInfo> balanceStates, BalancerSettingsState settings)
        {
            // Unlike the used-space mode, there is no early return when both file kinds are off.
            // Each branch below checks its own flag instead.
            var targetsDone = new List<BalanceStateInfo>();

            // Average free space per unit, truncated by the long division. It has the same
            // single-unit minimum and re-enumeration needs as the used-space mode.
            long amountToFillTo = (long)balanceStates.Sum(bs => bs.FreeSpace) / balanceStates.Count();

            foreach (var targetStorageUnit in balanceStates)
            {
                //exclude target as well as all from which we've already moved stuff
                var options = new BalanceStateInfo.MoveOptions
                {
                    ExcludeStorageUnits = targetsDone,
                    MaximumFillRatio = settings.OverfillLimit
                };

                //The amount that is left to fill
                long amountDiff = (long)targetStorageUnit.FreeSpace - amountToFillTo;
                // The free-space gap is unit minus average, so it is positive when the unit has
                // more free room than average. Example: 600 free against an average of 400 on a
                // unit of 1000 gives 200 and a ratio of 0.2.
                double amountFillRatio = (double)amountDiff / targetStorageUnit.TotalSize;

                // Add Unprotected
                if (settings.EqualizeUnprotected && Math.Abs(amountDiff) > 10) // If there's more than 10 bytes to move...
                {
                    double modifier = (double)targetStorageUnit.UnprotectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Unprotected, maximumFillRatio: modifier, options: options);
                }


                // Add Protected
                amountDiff = (long)targetStorageUnit.FreeSpace - amountToFillTo; // Recalculate, maybe unnecessary
                amountFillRatio = (double)amountDiff / targetStorageUnit.TotalSize;
                if (settings.EqualizeProtected && Math.Abs(amountDiff) > 10) // If there's more than 10 bytes to move...
                {
                    double modifier = (double)targetStorageUnit.ProtectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Protected, maximumFillRatio: modifier, options: options);
                }

                //add to list of done targets
                targetsDone.Add(targetStorageUnit);
            }
        }

        private void EqualizeByPercent(IEnumerable<BalanceStateInfo> balanceStates, BalancerSettingsState settings)
        {
            var targetsDone = new List<BalanceStateInfo>();

            ulong PooledSpace = balanceStates.Sum(bs => bs.UsedSpace);
            ulong TotalSpace = balanceStates.Sum(bs => bs.TotalSize);

            // The whole pool's used fraction. Example: 300 used out of 1000 in total gives 0.3.
            // The double cast avoids ulong integer division, which would give 0.
            double amountToFillTo = PooledSpace / (double)TotalSpace;

            foreach (var targetStorageUnit in balanceStates)
            {
                //exclude target as well as all from which we've already moved stuff
                var options = new BalanceStateInfo.MoveOptions
                {
                    ExcludeStorageUnits = targetsDone,
                    MaximumFillRatio = settings.OverfillLimit
                };

                //The amount that is left to fill
                double targetFull = targetStorageUnit.UsedSpace / (double)targetStorageUnit.TotalSize;
                // Ratio gap between the pool and this unit. A unit with 100 used of 500 is at 0.2,
                // so the gap is 0.3 - 0.2 = 0.1.
                double amountFillRatio = amountToFillTo - targetFull;


                // Add Unprotected
                if (settings.EqualizeUnprotected)
                {
                    double modifier = (double)targetStorageUnit.UnprotectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Unprotected, maximumFillRatio: modifier, options: options);
                }


                // Add Protected
                targetFull = targetStorageUnit.UsedSpace / (double)targetStorageUnit.TotalSize;
                amountFillRatio = amountToFillTo - targetFull; // Recalculate, maybe unnecessary
                if (settings.EqualizeProtected)
                {
                    double modifier = (double)targetStorageUnit.ProtectedPooledFiles / targetStorageUnit.TotalSize;
                    modifier += amountFillRatio;

                    if (modifier > settings.OverfillLimit)
                        modifier = settings.OverfillLimit;

                    targetStorageUnit.MoveFiles(BalanceStateInfo.FileTypes.Protected, maximumFillRatio: modifier, options: options);
                }

                //add to list of done targets
                targetsDone.Add(targetStorageUnit);
            }
        }


        #region Overrides of BalancerBase

        /// <summary>
        /// Only IsHighPriority is set here; other defaults come from DefaultSettings itself.
        /// </summary>
        protected override DefaultSettings GetDefaultSettings()
        {
            return new DefaultSettings
            {
                IsHighPriority = true
            };
        }

        #endregion
    }

    /// <summary>
    /// Marked Serializable so the settings can be stored. The event field is excluded from
    /// serialization below, so subscribers are not stored with it.
    /// </summary>
    [Serializable]
    internal class BalancerSettingsState : INotifyPropertyChanged
    {
        private int _version;
        private bool _equalizeProtected;
        private bool _equalizeUnprotected;
        private bool _equalizeByPercent;
        private bool _equalizeByFreeSpace;
        private bool _equalizeByUsedSpace;
        /// <summary>
        /// Stays null until the slider is set, and OverfillLimit then falls back to 0.90.
        /// </summary>
        private double? _overfillLimit;

        public int Version { get { return _version; } set { _version = value; OnChanged(); } }
        public bool EqualizeProtected { get { return _equalizeProtected; } set { _equalizeProtected = value; OnChanged(); } }
        public bool EqualizeUnprotected { get { return _equalizeUnprotected; } set { _equalizeUnprotected = value; OnChanged(); } }
        public bool EqualizeByPercent { get { return _equalizeByPercent; } set { _equalizeByPercent = value; OnChanged(); } }
        public bool EqualizeByFreeSpace { get { return _equalizeByFreeSpace; } set { _equalizeByFreeSpace = value; OnChanged(); } }
        public bool EqualizeByUsedSpace { get { return _equalizeByUsedSpace; } set { _equalizeByUsedSpace = value; OnChanged(); } }

        /// <summary>
        /// A fraction of a unit's size, used both as the cap on each modifier and as
        /// MaximumFillRatio in the move options.
        /// </summary>
        public double OverfillLimit { get { return _overfillLimit ?? 0.90d; } }

        /// <summary>
        /// Percent form for a slider. Reading multiplies by 100 and writing divides by 100, so a
        /// slider value of 85 stores 0.85.
        /// </summary>
        public double OverfillLimitSliderValue
        {
            get { return OverfillLimit * 100; }
            set
            {
                _overfillLimit = value / 100;
                OnChanged();
            }
        }

        public string OverfillLimitText
        {
            // The uint cast drops the fraction, so 90.5 shows as "90%".
            get { return string.Format("{0}%", (uint)OverfillLimitSliderValue); }
        }

        public static BalancerSettingsState Default
        {
            get
            {
                // Leaves EqualizeByUsedSpace false and the overfill limit unset, so the default
                // limit of 0.90 applies.
                return new BalancerSettingsState
                {
                    Version = 2,
                    EqualizeProtected = true,
                    EqualizeUnprotected = true,
                    EqualizeByFreeSpace = true,
                    EqualizeByPercent = false
                };
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for every public instance property, not just the one that
        /// changed. This lets derived properties such as OverfillLimitText refresh in bindings,
        /// which they could not do otherwise because they have no setter.
        /// </summary>
        private void OnChanged()
        {
            if (PropertyChanged != null)
            {
                var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance);

                foreach (var prop in properties)
                    PropertyChanged(this, new PropertyChangedEventArgs(prop.Name));
            }
        }
    }
}
