// Stand-in for the engine's connect module: only the types that the linker's jobs touch. The
// engine itself is a host program that is not rebuilt here.
using UnityEngine.Scripting;

namespace UnityEngine.Connect
{
    public class ConnectSession : Object
    {
        [RequiredByNativeCode]
        static void OnSessionStart()
        {
        }
    }
}
