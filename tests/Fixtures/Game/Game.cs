// The root assembly for the tests: kept whole, and what it reaches is linked.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Library;
using UnityEngine.Analytics;

public static class Game
{
    /// <summary>
    /// Each entry is named only through typeof and never constructed or called, so the tests can
    /// check what each rule keeps for a type that is reached only as a type.
    /// </summary>
    public static Type[] TypesOnly =
    {
        typeof(NativeHost), typeof(Player), typeof(Unity.Entities.MovementSystem), typeof(NativeCallback),
        typeof(ContextStaticAttribute), typeof(AnalyticsTracker), typeof(BufferedStream)
    };

    public static void Main()
    {
        new Used().Run();
        // The variable is typed as Shape, so Area is reached through a virtual call, and the
        // Circle override stays only because Circle is constructed.
        Shape shape = new Circle();
        Console.WriteLine(shape.Area());
        Native.OnCallback();
        Native.Tight();
        Native.PerContext++;
        Native.Count++;
        Console.WriteLine(Native.Sum(new[] { 1, 2 }));
        CryptoConfig.CreateFromName("SHA256");
        WebRequest.Create("http://localhost/");
        // Flush is called through the Stream type, while BufferedStream is only named in
        // TypesOnly.
        Stream stream = Stream.Null;
        stream.Flush();
    }
}
