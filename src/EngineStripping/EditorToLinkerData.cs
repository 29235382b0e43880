namespace UnityEditorInternal
{
    /// <summary>
    /// What the editor tells the linker about the build's scenes and modules (JSON).
    /// </summary>
    public class EditorToLinkerData
    {
        public TypeInSceneData[] typesInScenes = new TypeInSceneData[0];
        public string[] allNativeTypes = new string[0];
        public string[] forceIncludeModules = new string[0];
        public string[] forceExcludeModules = new string[0];

        public class TypeInSceneData
        {
            public string managedAssembly;
            public string fullManagedTypeName;
            public string nativeClass;
            public string[] moduleNames;
            public string[] usedInScenes;

            public override string ToString()
            {
                return fullManagedTypeName ?? nativeClass;
            }
        }
    }

    /// <summary>
    /// What the linker tells the editor: each kept module and what needs it (JSON).
    /// </summary>
    public class LinkerToEditorData
    {
        public ReportData report;

        public class ReportData
        {
            public ModuleData[] modules;

            public enum DependencyType
            {
                ManagedType,
                NativeType,
                Module,
                Custom
            }

            public class ModuleData
            {
                public string name;
                public DependencyData[] dependencies;
            }

            public class DependencyData
            {
                public string name;
                public string[] scenes;
                public DependencyType dependencyType;
                public string icon;
            }
        }
    }
}
