/*
 * A serializable record of one card configuration setup: an Id, a Name, and an offset and length
 * for each of the local and remote sides. IsModified is left out of serialization. Validate and
 * Dump both build on the ToString text.
 */
using System;
using System.Text;

namespace SmartIntego
{
    [Serializable]
    public sealed class CardCfgSetup
    {
        public int Id;
        public string Name;
        public int OffsetLocal;
        public int LengthLocal;
        public int OffsetRemote;
        public int LengthRemote;

        [NonSerialized] public bool IsModified;

        public override string ToString()
        {
            return string.Format(
                "Id={0}, Name=\"{1}\", OffsetLocal=\"{2}\", LengthLocal={3}, OffsetRemote={4}, LengthRemote={5}, IsModified={6}",
                Id, Name, OffsetLocal, LengthLocal, OffsetRemote, LengthRemote, IsModified);
        }

        #region Internal

        internal void Validate()
        {
            string s = ToString();

            // An Id of 0 is rejected, and the full ToString text goes into the exception message
            // to identify the entry.
            if (Id == 0) throw new InvalidOperationException(string.Format("Id is not valid. {0}", s));
        }

        internal void Dump(string prefix, StringBuilder sb)
        {
            // Appends one line in the form prefix={ ToString text } ending in CRLF. The doubled
            // braces write literal braces.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
        }

        #endregion
    }
}
