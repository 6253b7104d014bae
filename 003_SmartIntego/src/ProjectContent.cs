using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.IO;

namespace SmartIntego
{
    /// <summary>
    /// Represent the project content.
    /// </summary>
    [Serializable()]
    public sealed class ProjectContent
    {
        /// <summary>
        /// Project file signature.
        /// </summary>
        public const UInt16 Signature = 0x0073;

        /// <summary>
        /// DO NOT CHANGE, we still support it!
        /// </summary>
        public const UInt16 Version = 0x0003;

        /// <summary>
        /// Least valid value
        /// </summary>
        public const int SidMin = 128;

        /// <summary>
        /// Highest valid value
        /// </summary>
        public const int SidMax = 16384;

        /// <summary>
        /// Least valid value 
        /// </summary>
        public const int SidExtMin = 1;

        /// <summary>
        /// Highest valid value 
        /// </summary>
        public const int SidExtMax = 16677215;

        /// <summary>
        /// Least valid value
        /// </summary>
        public const int NetMin = 1;

        /// <summary>
        /// Highest valid value
        /// </summary>
        public const int NetMax = 0xFFFE;

        /// <summary>
        /// For debugging only
        /// </summary>
        [NonSerialized()]
        public UInt16 CurrentVersion = Version;

        /// <summary>
        /// When IsModified is 'true', the project must be signed and saved to disk before importing it to CEN configuration database.
        /// </summary>
        [NonSerialized()]
        public bool IsModified;

        /// <summary>
        /// When WhiteListIsModified is 'true', the whitelist must be renewed, signed and saved to disk before importing it.
        /// </summary>
        [NonSerialized()]
        public bool WhiteListIsModified;

        /// <summary>
        /// When IsGeneralLockConfigModified is 'true', whitelist must be renewed, signed and saved to disk before importing it.
        /// </summary>
        [NonSerialized()]
        public bool IsGeneralLockConfigModified;

        /// <summary>
        /// Project id. The map key.
        /// </summary>
        public byte[] Id;

        /// <summary>
        /// New Sid 
        /// </summary>
        public int Sid;

        /// <summary>
        /// for both Sids
        /// </summary>
        public int SidExt;

        /// <summary>
        /// Available Network Ids, Slots, for matching CEN-nodes with SmartIntego-nodes. 
        /// </summary>
        public int NetId;

        public byte[] Spwd;

        public byte[] Apwd;

        /// <summary>
        /// List of CardConfig, one or maximum two different card types is allowed.
        /// </summary>
        public readonly List<CardCfg> CardCfgs = new List<CardCfg>();

        /// <summary>
        /// List of CEN nodes containing one or more SmartIntego nodes.
        /// </summary>
        public readonly List<CenNode> CenNodes = new List<CenNode>();

        /// <summary>
        /// List of WhiteListItems. WhiteList.Count is 0 or from 6 to 240.
        /// </summary>
        public List<byte[]> WhiteList = new List<byte[]>();

        public int CouplingTime = 5;

        /// <summary>
        /// for both lock configs 
        /// </summary>       
        public int Sid2;

        /// <summary>
        /// for both lock configs
        /// </summary>
        public int SidExt2;

        public byte[] Spwd2;

        public byte[] SKey1;

        public RSAParameters? RKey1;

        public byte[] SKey2;

        /// <summary>
        /// The key is stored as UTF-8 XML bytes, and these bytes are what gets serialized.
        /// _rKey2Value is only a cache. After deserialization the cache is empty, and the getter
        /// rebuilds it from these bytes on first read.
        /// </summary>
        private byte[] _rKey2 = null;

        [NonSerialized()]
        private RSAParameters? _rKey2Value = null;

        /// <summary>
        /// Reading parses at most once per instance. Later reads return the cached value. When no
        /// bytes are stored, it returns null.
        /// </summary>
        public RSAParameters?  RKey2
        {
            get
            {
                if (_rKey2 != null && !_rKey2Value.HasValue)
                {
                    using (var m = new MemoryStream(_rKey2))
                    {
                        // Each of the eight child elements must exist. A missing one throws
                        // NullReferenceException on .Value, and invalid base64 throws
                        // FormatException.
                        var element = XElement.Load(m);

                        var newRKey2 = new RSAParameters();
                        newRKey2.D = Convert.FromBase64String(element.Element("D").Value);
                        newRKey2.DP = Convert.FromBase64String(element.Element("DP").Value);
                        newRKey2.DQ = Convert.FromBase64String(element.Element("DQ").Value);
                        newRKey2.Exponent = Convert.FromBase64String(element.Element("Exponent").Value);
                        newRKey2.InverseQ = Convert.FromBase64String(element.Element("InverseQ").Value);
                        newRKey2.Modulus = Convert.FromBase64String(element.Element("Modulus").Value);
                        newRKey2.P = Convert.FromBase64String(element.Element("P").Value);
                        newRKey2.Q = Convert.FromBase64String(element.Element("Q").Value);

                        _rKey2Value = newRKey2;
                    }
                }

                return _rKey2Value;
            }
            set
            {
                // The cache is set first so the getter returns this value directly without
                // reparsing.
                _rKey2Value = value;

                if (_rKey2Value.HasValue)
                {
                    // Every RSAParameters member must be non-null, because Convert.ToBase64String
                    // throws ArgumentNullException on a null array. A key holding only the public
                    // part therefore cannot be stored.
                    using (var m = new MemoryStream())
                    {
                        var element = new XElement("RsaKey2",
                        new XElement("D", System.Convert.ToBase64String(_rKey2Value.Value.D)),
                        new XElement("DP", System.Convert.ToBase64String(_rKey2Value.Value.DP)),
                        new XElement("DQ", System.Convert.ToBase64String(_rKey2Value.Value.DQ)),
                        new XElement("Exponent", System.Convert.ToBase64String(_rKey2Value.Value.Exponent)),
                        new XElement("InverseQ", System.Convert.ToBase64String(_rKey2Value.Value.InverseQ)),
                        new XElement("Modulus", System.Convert.ToBase64String(_rKey2Value.Value.Modulus)),
                        new XElement("P", System.Convert.ToBase64String(_rKey2Value.Value.P)),
                        new XElement("Q", System.Convert.ToBase64String(_rKey2Value.Value.Q)));

                        // Unformatted output keeps the stored bytes minimal. The getter reads them
                        // back with XElement.Load.
                        element.Save(m, SaveOptions.DisableFormatting);
                        _rKey2 = m.ToArray();
                    }
                }
                else
                {
                    // Assigning null clears both the cache and the stored bytes.
                    _rKey2 = null;
                }
            }
        }

        /// <summary>
        /// for both lock configs
        /// </summary>
        public int CouplingTime2 = 5;

        public List<CardCfg2> CardCfgs2 = new List<CardCfg2>();

        public List<LockSector2> LockSectors2 = new List<LockSector2>();

        public int ScandFireMode2 = 30;

        public List<LockSector> LockSectors = new List<LockSector>();

        public AreaConfig2 AreaConfig2 = new AreaConfig2();

        public bool IsAutoImportExport2;

        public string PathAutoImportExport2; 

        public bool IsAutoDaiExport; 

        public bool IsDesfireAX2; 

        public bool IsOnlyAxSupport2; 

        public CardCfg2 CardCfgDesfireOld2; 
        
        /// <summary>
        /// When IsApwdOk is 'true', the project can be signed.
        /// </summary>
        [NonSerialized()]
        public bool IsApwdOk;

        /// <summary>
        /// Specify a project as a template project.
        /// </summary>
        public bool IsProjectTemplate;

        /// <summary>
        /// True only when RKey1, SKey1, RKey2 and SKey2 are all set. Reading RKey2 may parse the
        /// stored XML here and throw if it is malformed.
        /// </summary>
        internal bool HasAllKeys()
        {
            if (RKey1 == null || SKey1 == null) return false;
            if (RKey2 == null) return false;

            return SKey2 != null;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Id must be non-null. Each byte prints as two uppercase hex digits, so {0x01, 0xAB}
            // gives "01AB".
            Id.ForEach((x) => { sb.AppendFormat("{0:X2}", x); });
            StringBuilder hasSpwd = new StringBuilder(); if (Spwd != null) { hasSpwd.Append("*"); } else { hasSpwd.Append("-"); }
            StringBuilder hasApwd = new StringBuilder(); if (Apwd != null) { hasApwd.Append("*"); } else { hasApwd.Append("-"); }
            StringBuilder hasSpwd2 = new StringBuilder(); if (Spwd2 != null) { hasSpwd2.Append("*"); } else { hasSpwd2.Append("-"); }

            // Passwords appear only as "*" or "-". The lists appear only as counts, so whitelist
            // entries and keys never reach this text.
            return string.Format("Id={0},\r\nSid={1}, SidExt={2}, NetId=0x{3:X4}, Spwd={4}, Apwd={5}, CardCfgs.Count={6}, CenNodes.Count={7}, WhiteList.Count={8}\r\n",
                sb.ToString(), Sid, SidExt, NetId, hasSpwd.ToString(), hasApwd.ToString(), CardCfgs.Count, CenNodes.Count, WhiteList.Count) +
                string.Format("Sid2={0}, SidExt2={1}, Spwd2={2}, CardCfgs2.Count={3}, LockSectors2.Count={4}, ScandFireMode2={5}, LockSectors.Count={6}, IsModified={7}",
                Sid2, SidExt2, hasSpwd2.ToString(), CardCfgs2.Count, LockSectors2.Count, ScandFireMode2, LockSectors.Count, IsModified);
        }

        /// <summary>
        /// Sid must lie in 128..16384 and SidExt in SidExtMin..SidExtMax, both inclusive. Unlike
        /// Lock.Spwd, Spwd is required here and must be exactly 16 bytes. NetId, Apwd, Sid2,
        /// SidExt2, Spwd2 and WhiteList are not checked.
        /// </summary>
        internal void Validate()
        {
            string s = ToString();

            if ((Sid < SidMin) || (Sid > SidMax)) throw new InvalidOperationException(string.Format("Sid is not valid. {0}", s));
            if ((SidExt < SidExtMin) || (SidExt > SidExtMax)) throw new InvalidOperationException(string.Format("SidExt is not valid. {0}", s));
            if (Spwd == null || (Spwd != null && Spwd.Length != 16)) throw new InvalidOperationException(string.Format("Spwd is not valid. {0}", s));

            // Child lists are validated in this order. The first child that throws ends
            // validation, so later children stay unchecked.
            CardCfgs.ForEach((x) => { x.Validate(); });
            CenNodes.ForEach((x) => { x.Validate(); });
            LockSectors.ForEach((x) => { x.Validate(); });

            CardCfgs2.ForEach((x) => { x.Validate(); });
            LockSectors2.ForEach((x) => { x.Validate(); });
        }

        internal void Dump(string prefix, StringBuilder sb)
        {
            // Blank lines around the header set the project line apart from the child sections in
            // the dump.
            sb.AppendFormat("\r\n{0}={{ {1} }}\r\n\r\n", prefix, ToString());

            for (int i = 0; i < CardCfgs.Count; ++i)
            {
                CardCfgs[i].Dump(string.Format("{0}.CardCfgs[{1}]", prefix, i), sb);
            }

            sb.Append("\r\n");

            for (int i = 0; i < WhiteList.Count; ++i)
            {
                // Each whitelist entry is written as hex on its own line under
                // "prefix.WhiteList[i]". Entries must be non-null byte arrays.
                sb.AppendFormat("{0}={{ {1} }}\r\n", string.Format("{0}.WhiteList[{1}]", prefix, i), Utilities.ConvertToHexString(WhiteList[i]));
            }

            for (int i = 0; i < LockSectors.Count; ++i)
            {
                LockSectors[i].Dump(string.Format("{0}.LockSectors[{1}]", prefix, i), sb);
            }

            sb.Append("\r\n");

            for (int i = 0; i < CenNodes.Count; ++i)
            {
                CenNodes[i].Dump(string.Format("{0}.CenNodes[{1}]", prefix, i), sb);
            }

            sb.Append("\r\n");

            for (int i = 0; i < CardCfgs2.Count; ++i)
            {
                CardCfgs2[i].Dump(string.Format("{0}.CardCfgs2[{1}]", prefix, i), sb);
            }

            sb.Append("\r\n");

            for (int i = 0; i < LockSectors2.Count; ++i)
            {
                LockSectors2[i].Dump(string.Format("{0}.LockSectors2[{1}]", prefix, i), sb);
            }
        }
    }
}
