using System;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Represent a LockAccess in the CEN Lock, maximum 16 can exist simultaneously.
    /// </summary>
    [Serializable()]
    public sealed class LockAccess
    {
        /// <summary>
        /// Utc time for last access by CEN lock.
        /// </summary>
        public double UtcPc;

        /// <summary>
        /// Utc time for last access by CEN lock.
        /// </summary>
        public double UtcLock;

        /// <summary>
        /// Utc time when entry to the lock was done i.e when door handle was moved the first time.
        /// </summary>
        public double UtcEntry;

        /// <summary>
        /// Number from the last received whitelist.
        /// </summary>
        public uint SetupNo;

        /// <summary>
        /// The card Uid, 7 (MiFARE, SmartIntego), 4 (EM), 10 (DESFire, ...).
        /// If IsMaster is 'True' then it is 1 to 4 bytes WhiteList Id.
        /// </summary>
        public byte[] Id;

        /// <summary>
        /// Length of LocalData. 
        /// </summary>
        public uint LocalDataLen;

        /// <summary>
        /// Last applied local data in the CEN Lock.
        /// </summary>
        public byte[] LocalData;

        /// <summary>
        /// When IsModified is 'true', a new whitelist must be sent.
        /// </summary>
        [NonSerialized()]
        public bool IsModified;

        /// <summary>
        /// Only the lengths of Id and LocalData are shown, never their bytes. Both arrays must be
        /// non-null here or the call throws.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Id.Length={0}, SetupNo={1}, UtcPc={2}, UtcLock={3}, UtcEntry={4}, LocalData.Length={5}, IsModified={6}", Id.Length, SetupNo, UtcPc, UtcLock, UtcEntry, LocalData.Length, IsModified);
        }

        /// <summary>
        /// Has no checks, so an access record never makes validation fail.
        /// </summary>
        internal void Validate()
        {
        }

        internal void Dump(string prefix, StringBuilder sb)
        {
            // Writes a single line in the same "prefix={ ... }" form as the other dumps.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
        }
    }
}
