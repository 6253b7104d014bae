/*
 * Describes one named card configuration setting whose serialized value is masked in text output.
 * ToString shows only whether a value exists, and Validate and Dump both build on that text.
 * IsModified is not serialized, so it reads back as false.
 */
using System;
using System.Text;

namespace SmartIntego
{
    [Serializable]
    public class CardCfgParam
    {
        public string Name;

        /// <summary>
        /// Never shown by ToString, Validate or Dump; only "*" (non-empty) or "-" (null or empty)
        /// appears in their text.
        /// </summary>
        public string Value;

        [NonSerialized]
        public bool IsModified;

        public override string ToString()
        {
            var val = new StringBuilder();
            if (!String.IsNullOrEmpty(Value))
            {
                val.Append("*");
            }
            else
            {
                val.Append("-");
            }

            // The doubled quotes in the verbatim string print as literal quotes, e.g. Name="X",
            // Value="*", IsModified=False.
            return string.Format(@"Name=""{0}"", Value=""{1}"", IsModified={2}", 
                Name,
                val.ToString(),
                IsModified);
        }
        internal void Validate()
        {
            var val = ToString();
            // A null or empty Name throws, with the masked text in the message.
            if (String.IsNullOrEmpty(Name))
            {
                throw new InvalidOperationException(String.Format(@"Name is not valid. {0}", val));
            }
        }
        internal void Dump(String prefix, StringBuilder sb)
        {
            // Doubled braces print as literal braces, giving "prefix={ Name=... }" followed by
            // CRLF.
            sb.AppendFormat(@"{0}={{ {1} }}" + "\r\n", prefix, ToString());
        }
    }
}
