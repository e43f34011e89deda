// A small working stand-in for the host's integration API: one disk of the pool as the balancer
// plans it. MoveFiles moves bytes between the figures of this pool's disks; no file is touched.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrivePool.Integration.Info.Balancing
{
    public class BalanceStateInfo
    {
        private readonly IEnumerable<BalanceStateInfo> _pool;
        private readonly ulong[] _pooledFiles = new ulong[2];

        public BalanceStateInfo(IEnumerable<BalanceStateInfo> pool, string name, ulong totalSize, ulong unprotectedPooledFiles, ulong protectedPooledFiles)
        {
            _pool = pool;
            Name = name;
            TotalSize = totalSize;
            _pooledFiles[(int)FileTypes.Unprotected] = unprotectedPooledFiles;
            _pooledFiles[(int)FileTypes.Protected] = protectedPooledFiles;
        }

        public enum FileTypes
        {
            Unprotected,
            Protected
        }

        public string Name { get; private set; }

        public ulong TotalSize { get; private set; }

        public ulong UnprotectedPooledFiles
        {
            get { return _pooledFiles[(int)FileTypes.Unprotected]; }
        }

        public ulong ProtectedPooledFiles
        {
            get { return _pooledFiles[(int)FileTypes.Protected]; }
        }

        public ulong UsedSpace
        {
            get { return UnprotectedPooledFiles + ProtectedPooledFiles; }
        }

        public ulong FreeSpace
        {
            get { return TotalSize - UsedSpace; }
        }

        /// <summary>
        /// Moves bytes of one type between this disk and the other disks of its pool, in pool order,
        /// until this disk holds maximumFillRatio x TotalSize of them. No disk that receives goes past
        /// options.MaximumFillRatio x its TotalSize of used space.
        /// </summary>
        public void MoveFiles(FileTypes fileType, double maximumFillRatio, MoveOptions options)
        {
            int type = (int)fileType;
            ulong wanted = maximumFillRatio > 0 ? (ulong)(maximumFillRatio * TotalSize) : 0;

            foreach (var other in _pool)
            {
                if (other == this || options.ExcludeStorageUnits.Contains(other))
                    continue;

                if (_pooledFiles[type] < wanted)
                    Move(type, other, this, Math.Min(wanted - _pooledFiles[type], other._pooledFiles[type]), options.MaximumFillRatio);
                else
                    Move(type, this, other, _pooledFiles[type] - wanted, options.MaximumFillRatio);
            }
        }

        private static void Move(int type, BalanceStateInfo from, BalanceStateInfo to, ulong amount, double maximumFillRatio)
        {
            ulong limit = (ulong)(maximumFillRatio * to.TotalSize);
            if (to.UsedSpace >= limit)
                return;

            amount = Math.Min(amount, limit - to.UsedSpace);
            from._pooledFiles[type] -= amount;
            to._pooledFiles[type] += amount;
        }

        public class MoveOptions
        {
            public IEnumerable<BalanceStateInfo> ExcludeStorageUnits { get; set; }

            public double MaximumFillRatio { get; set; }
        }
    }
}
