/*
 * Plain data filled by SweepStep.Run: one ModifiedAssembly per loaded assembly. Each holds a
 * ModifiedType for every removed type and for every kept type whose fields or methods changed, and
 * each ModifiedType holds a ModifiedMember per affected field or method.
 */
using System.Collections.Generic;

namespace Unity.Linker
{
    /// <summary>
    /// What the sweep removed, and the kept fields and methods that lost a custom attribute.
    /// </summary>
    public class SweepStats
    {
        public readonly List<ModifiedAssembly> Assemblies = new List<ModifiedAssembly>();

        public class ModifiedAssembly
        {
            public string Name;
            public readonly List<ModifiedType> ModifiedTypes = new List<ModifiedType>();
        }

        public class ModifiedType : System.IComparable<ModifiedType>
        {
            public string CecilFullName;
            public readonly List<ModifiedMember> ModifiedFields = new List<ModifiedMember>();
            public readonly List<ModifiedMember> ModifiedMethods = new List<ModifiedMember>();

            public int CompareTo(ModifiedType other)
            {
                // The comparison is ordinal, by character code and independent of culture, so "B"
                // sorts before "a".
                return string.CompareOrdinal(CecilFullName, other.CecilFullName);
            }
        }

        public class ModifiedMember : System.IComparable<ModifiedMember>
        {
            public string CecilFullName;
            public bool Removed;

            public int CompareTo(ModifiedMember other)
            {
                // The same ordinal order as for types, so sorted member lists are stable across
                // machines.
                return string.CompareOrdinal(CecilFullName, other.CecilFullName);
            }
        }
    }
}
