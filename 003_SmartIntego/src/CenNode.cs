using System;
using System.Collections.Generic;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// The state values of a node read from the manager that mark a conflict.
    /// </summary>
    public enum CenNodeState
    {
        Conflict = LockNode.ErrorState,
        ConflictConverted = LockNode.NewWithErrorState,
    }

    /// <summary>
    /// Represent a CEN-node (gateway or router) of the WaveNet network and the LockNodes behind it.
    /// </summary>
    [Serializable()]
    public sealed class CenNode
    {
        public int Id;

        public int SegAddrSlave;

        public int InstAddrSlave;

        public int SegAddrMaster;

        public int InstAddrMaster;

        public int Mask;

        public int NetId;

        public int InstAddr;

        /// <summary>
        /// True for a gateway ("C" row of the manager's file), false for a router ("R").
        /// </summary>
        public bool IsGateway;

        public string Name;

        public string ChipId;

        public int NodeType;

        public int DrvSlaveType;

        public int DrvMasterType;

        public string Address;

        public int Freq;

        public int State;

        public string SwVersion;

        public string FwVersion;

        [NonSerialized()]
        public bool IsModified;

        public List<LockNode> LockNodes = new List<LockNode>();

        public override string ToString()
        {
            return string.Format("Id={0}, SegAddrSlave=0x{1:X4}, InstAddrSlave=0x{2:X4}, SegAddrMaster=0x{3:X4}, InstAddrMaster=0x{4:X4}, Mask=0x{5:X4}, NetId=0x{6:X4}, InstAddr=0x{7:X4}, IsGateway={8}, Name=\"{9}\", ChipId={10}, NodeType={11}, DrvSlaveType={12}, DrvMasterType={13}, Address=\"{14}\", Freq={15}, State={16}, SwVersion=\"{17}\", FwVersion=\"{18}\", LockNodes.Count={19}, IsModified={20}", Id, SegAddrSlave, InstAddrSlave, SegAddrMaster, InstAddrMaster, Mask, NetId, InstAddr, IsGateway, Name, ChipId, NodeType, DrvSlaveType, DrvMasterType, Address, Freq, State, SwVersion, FwVersion, LockNodes.Count, IsModified);
        }

        /// <summary>
        /// Id (given by the merge), Name and ChipId must be set and State must be a node state;
        /// then each LockNode is validated. The address fields of a gateway may be zero.
        /// </summary>
        internal void Validate()
        {
            string s = ToString();

            if (Id == 0) throw new InvalidOperationException(string.Format("Id is not valid. {0}", s));
            if (string.IsNullOrEmpty(Name)) throw new InvalidOperationException(string.Format("Name is not valid. {0}", s));
            if (string.IsNullOrEmpty(ChipId)) throw new InvalidOperationException(string.Format("ChipId is not valid. {0}", s));
            if (State < 0 || State > LockNode.DeletedState) throw new InvalidOperationException(string.Format("State is not valid. {0}", s));

            LockNodes.ForEach(x => x.Validate());
        }

        internal void Dump(string prefix, StringBuilder sb)
        {
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());

            for (int i = 0; i < LockNodes.Count; ++i)
            {
                LockNodes[i].Dump(string.Format("{0}.LockNodes[{1}]", prefix, i), sb);
            }
        }
    }
}
