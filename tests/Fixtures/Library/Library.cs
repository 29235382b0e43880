// A linked assembly for the tests: what the root Game reaches stays, the rest goes.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

namespace Library
{
    /// <summary>
    /// Game calls Run but never NeverCalled, so the tests expect only Run to remain.
    /// </summary>
    public class Used
    {
        public void Run()
        {
        }

        public void NeverCalled()
        {
        }
    }

    /// <summary>
    /// Nothing in Game refers to this class, so the tests expect it to be removed.
    /// </summary>
    public class Unused
    {
    }

    public abstract class Shape
    {
        public abstract double Area();
    }

    public class Circle : Shape
    {
        public override double Area()
        {
            return 3.14;
        }
    }

    /// <summary>
    /// NativeHost is reached only through typeof, yet the tests expect both Open and Close on this
    /// interface and Close on NativeHost.
    /// </summary>
    [ComImport, Guid("4E1F1C2A-8D3B-4C55-9A0E-2B7F6D1C9E01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeHost
    {
        void Open();
        void Close();
    }

    public class NativeHost : INativeHost
    {
        public void Open()
        {
        }

        public void Close()
        {
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeCallback();

    public class NoteAttribute : Attribute
    {
    }

    public static class Native
    {
        /// <summary>
        /// Game increments this field, and whether its attribute survives depends on the runtime
        /// option.
        /// </summary>
        [ContextStatic]
        public static int PerContext;

        /// <summary>
        /// The compiler-generated backing field of this auto property is what the dots profile test
        /// inspects.
        /// </summary>
        public static int Count { get; set; }

        /// <summary>
        /// Game never names NoteAttribute, so a link that keeps only used attribute types should
        /// leave just MonoPInvokeCallback here.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeCallback)), Note]
        public static void OnCallback()
        {
        }

        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(0, false)]
        public static void Tight()
        {
        }

        /// <summary>
        /// An empty array returns 0, and the array {1, 2} from Game returns 3.
        /// </summary>
        public static int Sum(int[] values)
        {
            var sum = 0;
            foreach (var value in values)
                sum += value;
            return sum;
        }
    }

    [Serializable]
    public class Inventory
    {
        public int slots;
    }

    /// <summary>
    /// Player is reached only as a type; the tests expect its serialized fields and Update to stay,
    /// while empty Start stays only in the Dots link.
    /// </summary>
    public class Player : MonoBehaviour
    {
        public int health;
        public Inventory inventory;

        void Update()
        {
            health++;
        }

        void Start()
        {
        }
    }
}

namespace Unity.Entities
{
    public abstract class ComponentSystemBase
    {
    }

    /// <summary>
    /// Game names this system only through typeof, so its constructor is kept under the dots
    /// runtime alone.
    /// </summary>
    public class MovementSystem : ComponentSystemBase
    {
    }
}

namespace Unity.IL2CPP.CompilerServices
{
    public class Il2CppSetOptionAttribute : Attribute
    {
        /// <summary>
        /// The arguments are ignored, since the tests only check that the attribute itself is
        /// present.
        /// </summary>
        public Il2CppSetOptionAttribute(int option, object value)
        {
        }
    }
}
