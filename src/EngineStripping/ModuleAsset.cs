using System.Collections.ObjectModel;

namespace Unity.Linker.EngineStripping
{
    /// <summary>
    /// One module as the modules asset file describes it.
    /// </summary>
    public class ModuleAsset
    {
        public ModuleAsset(string name, bool strippable, ReadOnlyCollection<string> dependencies)
        {
            Name = name;
            Strippable = strippable;
            Dependencies = dependencies;
        }

        public string Name { get; }
        public bool Strippable { get; }
        public ReadOnlyCollection<string> Dependencies { get; }
    }
}
