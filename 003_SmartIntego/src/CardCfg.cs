using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Card configuration parameters model object.
    /// </summary>
    [System.Serializable]
    public sealed class CardCfg
    {
        /// <summary>Configuration unique ID.</summary>
        public int Id;

        /// <summary>Configuration description. Display name.</summary>
        public string Name;

        /// <summary>Time is given for card reading.</summary>
        public int ReturnTimeout = 50;

        /// <summary>Is it a USER ID with the unique content or the card unique ID is to be used.</summary>
        public bool IsUniqueId = true;

        /// <summary>A list of the card configuration parameters.</summary>
        public readonly List<CardCfgParam> Params = new List<CardCfgParam>();

        /// <summary>List of the modifications associated with this configuration. If empty, configuration is old, so use only UID.</summary>
        public readonly List<CardCfgSetup> Setups = new List<CardCfgSetup>();

        /// <summary>Selected short UID.</summary>
        public CardCfgSetup ShortUidSetup;

        /// <summary>
        /// Card reading priority.
        /// <para>0 - User Data</para>
        /// <para>1 - UID</para>
        /// <para>2 - Short UID 1</para>
        /// <para>3 - Short UID 2</para>
        /// </summary>
        public int UidIdx = 1;

        /// <summary>
        /// Loading a project with both of these false sets both back to true, so at least one
        /// protocol stays enabled.
        /// </summary>
        public bool Is14443A = true;
        public bool Is14443B = true;

        public byte[] CardBlock;

        /// <summary>Selects 14443-4B presentation method:
        /// false - standard (14443-3B level presentation followed by 14443-4B level activation)
        /// true - extended (obsolete 3-byte 14443-3B presentation followed by immediate ATS request and VST activation)
        /// </summary>
        public bool Is14443BExt;

        /// <summary>Values are stored dynamically and are used by settings wizards.</summary>
        [System.NonSerialized] public bool IsModified;

        /// <summary>Lengths of UIDs and WAVE7 Aids.</summary>
        public static int[] Uids = new int[] { 0x0a, 0x00, 0x0f, 0x10 };

        /// <returns>string representation of this model object.</returns>
        public override string ToString()
        {
            // Doubled braces write literal braces around ShortUidSetup. Validate puts this text
            // into every exception message.
            return string.Format("Id={0}, Name=\"{1}\", ReturnTimeout={2}, IsUniqueId={3}, Params.Count={4}, Setups.Count={5}, ShortUidSetup={{ {6} }}, UidIdx={7}, IsModified={8}",
                Id, Name, ReturnTimeout, IsUniqueId, Params.Count, Setups.Count, ShortUidSetup, UidIdx, IsModified);
        }

        [SuppressMessage("Microsoft.Style", "CA1307", MessageId = "System.String.Replace(System.String,System.String)")]
        internal void Validate()
        {
            // Formatted once so that every exception below carries the full state of this
            // configuration.
            var val = ToString();
            if (Id == 0) throw new System.InvalidOperationException(string.Format("Id is not valid. {0}", val));
            if (string.IsNullOrEmpty(Name)) throw new System.InvalidOperationException(string.Format("Name is not valid. {0}", val));
            // The accepted range is 10 to 250 inclusive. The default of 50 falls inside it.
            if (ReturnTimeout < 10 || ReturnTimeout > 250) throw new System.InvalidOperationException(string.Format("ReturnTimeout is not valid. {0}", val));
            // Unique-ID mode allows no setups. A configuration may have at most 5 setups.
            if (IsUniqueId && Setups.Count != 0) throw new System.InvalidOperationException(string.Format("IsUniqueId and Setups count mismatch. {0}", val));
            if (Setups.Count > 5) throw new System.InvalidOperationException(string.Format("Setups count is not valid. {0}", val));

            // Own fields are checked first, then params, then setups. The first failure throws, so
            // later items are not checked.
            Params.ForEach(x => x.Validate());
            Setups.ForEach(x => x.Validate());
        }

        /// <summary>
        /// Writes one line for this configuration, then one per setup and param, each with an
        /// indexed prefix such as "Cfg.Setups[0]".
        /// </summary>
        internal void Dump(string prefix, StringBuilder sb)
        {
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
            for (var i = 0; i < Setups.Count; i++)
            {
                Setups[i].Dump(string.Format("{0}.Setups[{1}]", prefix, i), sb);
            }

            for (var i = 0; i < Params.Count; i++)
            {
                Params[i].Dump(string.Format("{0}.Params[{1}]", prefix, i), sb);
            }
        }
    }
}
