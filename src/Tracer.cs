/*
 * Keeps two unrelated records. One is a stack of scope objects, pushed by PushScoped and popped by
 * disposing the returned handle. The other is a list of "from -> to" lines that Write saves one
 * per line.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Unity.Linker
{
    /// <summary>
    /// Records why things are kept: a stack of scopes that the rules push, and "from -> to" edges.
    /// </summary>
    public class Tracer
    {
        readonly Stack<object> _scopes = new Stack<object>();
        readonly List<string> _dependencies = new List<string>();

        class Scope : IDisposable
        {
            readonly Stack<object> _scopes;

            public Scope(Stack<object> scopes)
            {
                _scopes = scopes;
            }

            public void Dispose()
            {
                // Pops whatever is on top, so handles must be disposed in reverse order of
                // pushing, as nested using blocks do; disposing one handle twice pops twice.
                _scopes.Pop();
            }
        }

        public IDisposable PushScoped(object scope)
        {
            _scopes.Push(scope);
            return new Scope(_scopes);
        }

        public object CurrentScope => _scopes.Count == 0 ? null : _scopes.Peek();

        public void AddDirectDependency(object from, object to)
        {
            // Both sides are formatted with ToString; a null side becomes empty, giving for
            // example " -> X".
            _dependencies.Add($"{from} -> {to}");
        }

        public void Write(string path)
        {
            File.WriteAllLines(path, _dependencies);
        }
    }
}
