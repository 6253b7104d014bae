/*
 * Maps type names found in a serialized project to types in the running assembly before
 * deserialization. For names containing "SmartIntego", it renames older class names and swaps the
 * version string baked into type and assembly names for the current assembly version. Every
 * resolved type must then pass IsProjectType, or a SerializationException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;

namespace SmartIntego
{
    sealed class ProjectSerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Names that do not mention the project are left unchanged and resolved as they are.
            if (typeName.Contains(@"SmartIntego"))
            {
                string assmVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Exact-name renames: "SmartIntego.Card" becomes "SmartIntego.CardCfg", and lists
                // of the old element types get the same rename.
                switch (typeName)
                {
                    case "SmartIntego.Card":
                        typeName = typeName.Replace(@"Card", @"CardCfg");
                        break;
                    case "SmartIntego.CardParam":
                        typeName = typeName.Replace(@"CardParam", @"CardCfgParam");
                        break;
                    case "SmartIntego.ConNode":
                        typeName = typeName.Replace(@"ConNode", @"CenNode");
                        break;

                    // These cases match the full name including the old version, so they must run
                    // before the version text is replaced below.
                    case @"System.Collections.Generic.List`1[[SmartIntego.Card, SmartIntego, Version=1.0.5001.28023, Culture=neutral, PublicKeyToken=f381875593626a75]]":
                        typeName = typeName.Replace(@"Card", @"CardCfg");
                        break;
                    case @"System.Collections.Generic.List`1[[SmartIntego.CardParam, SmartIntego, Version=1.0.5001.28023, Culture=neutral, PublicKeyToken=f381875593626a75]]":
                        typeName = typeName.Replace(@"CardParam", @"CardCfgParam");
                        break;
                    case @"System.Collections.Generic.List`1[[SmartIntego.ConNode, SmartIntego, Version=1.0.5001.28023, Culture=neutral, PublicKeyToken=f381875593626a75]]":
                        typeName = typeName.Replace(@"ConNode", @"CenNode");
                        break;
                }
                // Both names need the current version; otherwise Type.GetType would look for an
                // assembly version that is not loaded.
                typeName = typeName.Replace(@"1.0.5001.28023", assmVersion);
                assemblyName = assemblyName.Replace(@"1.0.5001.28023", assmVersion);
            }
            // A type that cannot be found yields null here and is rejected by the check below.
            var type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            // Only the project's own types and the plain values and lists they hold are read back.
            if (type == null || !IsProjectType(type))
                throw new SerializationException(String.Format("Type {0} is not part of a project.", typeName));
            return type;
        }

        private static bool IsProjectType(Type type)
        {
            // Arrays are judged by their element type, e.g. CardCfgParam[] passes because
            // CardCfgParam does.
            if (type.IsArray)
                return IsProjectType(type.GetElementType());
            // Only List<T> and Nullable<T> are allowed as generics, and only if T passes too:
            // List<CardCfgParam> and int? pass, while a Dictionary does not.
            if (type.IsGenericType)
                return (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Nullable<>)) &&
                    IsProjectType(type.GetGenericArguments()[0]);
            // Accepts types from this assembly, primitives, enums, strings, DateTime and
            // RSAParameters.
            return type.Assembly == typeof(ProjectSerializationBinder).Assembly || type.IsPrimitive || type.IsEnum ||
                type == typeof(string) || type == typeof(DateTime) || type == typeof(System.Security.Cryptography.RSAParameters);
        }
    }
}
