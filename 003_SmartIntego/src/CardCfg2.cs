/*
 * Holds a serializable card configuration with an id, name, numeric type and parameter list.
 * Validate rejects a zero Id or empty Name, then validates each parameter; Dump writes this record
 * and then each parameter under an indexed prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SmartIntego
{
	[Serializable]
	public sealed class CardCfg2
	{
		/// <summary>
		/// Values of Type.
		/// </summary>
		public static class CardCfgType
		{
			public const int DESFire = 3;
		}
		public int Id;
		public string Name;
		public int Type;
		public readonly List<CardCfgParam> Params = new List<CardCfgParam>();
		/// <summary>
		/// Being non-serialized, this flag comes back false after deserialization.
		/// </summary>
		[NonSerialized]
		public bool IsModified;
		public override string ToString() => $"Id={Id}, Name=\"{Name}\", Type={Type}, Params.Count={Params.Count}, IsModified={IsModified}";
		internal void Validate()
		{
			string s = ToString();
			if (Id == 0) throw new InvalidOperationException($"Id is not valid. {s}");
			if (string.IsNullOrEmpty(Name)) throw new InvalidOperationException($"Name is not valid. {s}");
			Params.ForEach(x => x.Validate());
		}
		internal void Dump(string prefix, StringBuilder sb)
		{
			// The doubled braces produce literal braces, giving lines like "cfg={ Id=1, ... }".
			sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
			for (int i = 0; i < Params.Count; i++) Params[i].Dump($"{prefix}.Params[{i}]", sb);
		}
	}
}
