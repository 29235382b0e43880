// Stand-in for the engine's core module: only the types that the linker's jobs touch. The engine
// itself is a host program that is not rebuilt here.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        IntPtr m_CachedPtr;
    }

    public class Component : Object
    {
        public T GetComponent<T>()
        {
            return default(T);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public static class Time
    {
        public static extern float time
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}

namespace UnityEngine.Scripting
{
    public class RequiredByNativeCodeAttribute : Attribute
    {
    }
}

namespace AOT
{
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
