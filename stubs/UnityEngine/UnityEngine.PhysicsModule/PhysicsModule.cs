// Stand-in for the engine's physics module: only the types that the linker's jobs touch. The
// engine itself is a host program that is not rebuilt here.
using UnityEngine.Scripting;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [RequiredByNativeCode]
        static float s_Gravity;

        [RequiredByNativeCode]
        static float SleepThreshold { get; set; }

        public float mass;

        [RequiredByNativeCode]
        static void OnNativeCollision()
        {
        }

        static void OnNativeCollision(int layer)
        {
        }
    }

    [RequiredByNativeCode]
    class PhysicsCallbacks
    {
    }
}
