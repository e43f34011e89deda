// A small working stand-in for the host's integration API: what a balancing plug-in derives from.
using System;
using System.Collections.Generic;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Balancing
{
    public abstract class BalancerBase
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract string Description { get; }

        /// <summary>
        /// The settings object that the host keeps for the user and hands back; null until set.
        /// </summary>
        public object Setting { get; set; }

        public DefaultSettings DefaultSettings
        {
            get { return GetDefaultSettings(); }
        }

        public abstract void Balance(IEnumerable<BalanceStateInfo> balanceStates);

        protected virtual DefaultSettings GetDefaultSettings()
        {
            return new DefaultSettings();
        }
    }
}
