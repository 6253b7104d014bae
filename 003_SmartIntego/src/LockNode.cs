using System;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Represent a LockNode, the connection between a CEN-node and a SmartIntego lock.
    /// </summary>
    [Serializable()]
    public sealed class LockNode
    {
        /// <summary>
        /// When State has this value, LockNode is in default state.
        /// </summary>
        public const int DefaultState = 0;
        /// <summary>
        /// When State has this value, LockNode has a modified SwVersion, FwVersion or/and Version.
        /// </summary>
        public const int NewState = 1;
        /// <summary>
        /// When State has this value, Lock is not connected to Project.
        /// </summary>
        public const int ErrorState = 2;

        /// <summary>
        /// When State has this value, LockNode has a modified SwVersion, FwVersion or/and Version and Lock is not connected to Project.
        /// </summary>
        public const int NewWithErrorState = 3;

        /// <summary>
        /// When State has this value, LockNode is deleted.
        /// </summary>
        public const int DeletedState = 4;

        /// <summary>
        /// CEN Lock Id, a unique identity in the CEN-node network.
        /// </summary>
        public int Id;

        /// <summary>
        /// Segment address of the SmartIntego-node.
        /// </summary>
        public int SegAddrSlave;

        /// <summary>
        /// Instance address of CEN Lock.
        /// </summary>
        public int InstAddrSlave;

        /// <summary>
        /// Segment address of CEN.
        /// </summary>
        public int SegAddrMaster;

        /// <summary>
        /// Instance address of CEN.
        /// </summary>
        public int InstAddrMaster;

        /// <summary>
        /// Configuration mask, two bytes.
        /// </summary>
        public int Mask;

        public int NetId;

        /// <summary>
        /// Instance address of CEN Lock.
        /// </summary>
        public int InstAddr;

        public string Name;

        public string ChipId;

        public int NodeType;

        public int DrvSlaveType;

        public int DrvMasterType;

        public string Address;

        public int Freq;

        /// <summary>
        /// Current state of the LockNode.
        /// </summary>
        public int State;

        public string SwVersion;

        public string FwVersion;

        /// <summary>
        /// The Lock version.
        /// </summary>
        public int Version;

        public string VersionText;

        /// <summary>
        /// When IsModified is 'true', the SmartIntego-node must be updated in the CEN configuration database.
        /// </summary>
        [NonSerialized()]
        public bool IsModified;

        public Lock Lock = new Lock();

        public override string ToString()
        {
            // Hex fields are zero-padded to four digits and Version to eight, so a Mask of 0x12
            // prints as "Mask=0x0012". IsModified is included even though it is not serialized.
            return string.Format("Id={0}, SegAddrSlave=0x{1:X4}, InstAddrSlave=0x{2:X4}, SegAddrMaster=0x{3:X4}, InstAddrMaster=0x{4:X4}, Mask=0x{5:X4}, NetId=0x{6:X4}, InstAddr=0x{7:X4}, Name=\"{8}\", ChipId={9}, NodeType={10}, DrvSlaveType={11}, DrvMasterType={12}, Address=\"{13}\", Freq={14}, State={15}, SwVersion=\"{16}\", FwVersion=\"{17}\", Version=0x{18:X8}, VersionText=\"{19}\", IsModified={20}", Id, SegAddrSlave, InstAddrSlave, SegAddrMaster, InstAddrMaster, Mask, NetId, InstAddr, Name, ChipId, NodeType, DrvSlaveType, DrvMasterType, Address, Freq, State, SwVersion, FwVersion, Version, VersionText, IsModified);
        }

        /// <summary>
        /// A zero in Id, the slave addresses, Mask, NetId, InstAddr or Freq counts as unset and is
        /// rejected. SegAddrMaster, InstAddrMaster, the type fields, Address and Version are not
        /// checked. State must lie in 0..4, which covers exactly the five state constants.
        /// </summary>
        internal void Validate()
        {
            // Built once up front so every exception message carries the full node state.
            string s = ToString();

            if (Id == 0) throw new InvalidOperationException(string.Format("Id is not valid. {0}", s));
            if (SegAddrSlave == 0) throw new InvalidOperationException(string.Format("SegAddrSlave is not valid. {0}", s));
            if (InstAddrSlave == 0) throw new InvalidOperationException(string.Format("InstAddrSlave is not valid. {0}", s));
            if (Mask == 0) throw new InvalidOperationException(string.Format("Mask is not valid. {0}", s));
            if (NetId == 0) throw new InvalidOperationException(string.Format("NetId is not valid. {0}", s));
            if (InstAddr == 0) throw new InvalidOperationException(string.Format("InstAddr is not valid. {0}", s));
            if (string.IsNullOrEmpty(Name)) throw new InvalidOperationException(string.Format("Name is not valid. {0}", s));
            if (string.IsNullOrEmpty(ChipId)) throw new InvalidOperationException(string.Format("ChipId is not valid. {0}", s));
            if (Freq == 0) throw new InvalidOperationException(string.Format("Freq is not valid. {0}", s));
            if (State < 0 || State > DeletedState) throw new InvalidOperationException(string.Format("State is not valid. {0}", s));
            if (string.IsNullOrEmpty(SwVersion)) throw new InvalidOperationException(string.Format("SwVersion is not valid. {0}", s));
            if (string.IsNullOrEmpty(FwVersion)) throw new InvalidOperationException(string.Format("FwVersion is not valid. {0}", s));

            // The linked lock is checked last, so a node error is reported before any lock error.
            // Lock must not be null here.
            Lock.Validate();
        }

        internal void Dump(string prefix, StringBuilder sb)
        {
            // Doubled braces emit literal braces, giving "prefix={ ... }" on one line. The lock
            // follows on its own line under "prefix.Lock".
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
            Lock.Dump(string.Format("{0}.Lock", prefix), sb);
        }
    }
}
