using System;
using System.Collections.Generic;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Summary of information related to a Lock Sector.
    /// </summary>
    [Serializable]
    public sealed class LockSector2
    {
        /// <summary>
        /// Id.
        /// </summary>
        public int Id;

        /// <summary>
        /// Name of the lock sector.
        /// </summary>
        public string Name;


        /// <summary>
        /// Lock list.
        /// </summary>
        public List<Lock2> Locks2 = new List<Lock2>();

        /// <summary>
        /// Modification flag.
        /// </summary>
        [NonSerialized]
        public bool IsModified;


        /// <summary>
        /// Returns this instance as string.
        /// </summary>
        public override string ToString()
        {
            // Return.
            return string.Format(
                "Id={0}, Name={1}, Locks2.Count={2}, IsModified={3}",
                Id, Name, Locks2.Count, IsModified);
		}


        /// <summary>
        /// Validates this instance.
        /// </summary>
        internal void Validate()
        {
            // Validate.
            string v = ToString();

            // Validate.
            if (Id == 0)
            {
                // Only 0 is rejected. Negative ids pass this check.
                throw new InvalidOperationException(string.Format("Id is not valid. {0}", v));
            }

            // Name is mandatory.
            if (string.IsNullOrEmpty(Name))
            {
                // A name made only of whitespace passes this check.
                throw new InvalidOperationException(string.Format("Name is not valid. {0}", v));
            }

            // Locks.
            Locks2.ForEach(x => { x.Validate(); });
        }


        /// <summary>
        /// Converts this instance to readable String format.
        /// </summary>
        /// <param name="prefix">Descriptive Prefix.</param>
        /// <param name="sb">string builder.</param>
        internal void Dump(string prefix, StringBuilder sb)
        {
            // Properties.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());

            // Locks.
            for (int i = 0; i < Locks2.Count; i++)
            {
                // Each lock's prefix extends the sector prefix, for example
                // "S.Locks2[0].Accesses[1]", so every dumped line can be traced back to its
                // position in the tree.
                Locks2[i].Dump(string.Format("{0}.Locks2[{1}]", prefix, i), sb);
			}
		}
	}
}
