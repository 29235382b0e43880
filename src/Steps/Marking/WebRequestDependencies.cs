namespace Unity.Linker.Steps.Marking
{
    /// <summary>
    /// The types that System.Net.WebRequest creates by name at run time.
    /// </summary>
    public static class WebRequestDependencies
    {
        public static readonly string[] UnityProfile =
        {
            "System.Net.HttpRequestCreator",
            "System.Net.FileWebRequestCreator",
            "System.Net.FtpWebRequestCreator"
        };

        /// <summary>
        /// Here the creators are read from the webRequestModules configuration section, so its
        /// section types are needed too.
        /// </summary>
        public static readonly string[] Net20Profile =
        {
            "System.Net.HttpRequestCreator",
            "System.Net.FileWebRequestCreator",
            "System.Net.FtpWebRequestCreator",
            "System.Net.Configuration.WebRequestModulesSection",
            "System.Net.Configuration.WebRequestModuleElementCollection",
            "System.Net.Configuration.WebRequestModuleElement",
            "System.Net.Configuration.WebRequestModuleHandler"
        };
    }
}
