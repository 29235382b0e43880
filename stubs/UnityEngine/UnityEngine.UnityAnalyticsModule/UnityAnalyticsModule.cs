// Stand-in for the engine's analytics module: only the types that the linker's jobs touch. The
// engine itself is a host program that is not rebuilt here.
namespace UnityEngine.Analytics
{
    public class AnalyticsTracker : MonoBehaviour
    {
    }
}
