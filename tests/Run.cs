/*
 * Hosts one plug-in start per test. A private AssemblyLoadContext loads the Own assemblies fresh
 * from the test output folder, console output is captured as the log, and a temporary root holds
 * the BepInEx config folder. Tests call Start once, then Frames, and reach everything else by name
 * through Get, Set, Call and the indexer. Dispose restores the console and deletes the root.
 * Because Console.Out is process-wide, the attribute below makes tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// one start of the plug-in as the example starts it, in a load context of its own, so that each test
// begins with fresh statics in the plug-in and the stand-ins
sealed class Run : IDisposable
{
    /// <summary>
    /// Only these assembly names go through the private context; any other name falls back to the
    /// default context, so tests and plug-in share framework types.
    /// </summary>
    private static readonly string[] Own = { "ValheimFrameGen", "ValheimFrameGen.Stubs", "ValheimFrameGen.Example" };
    private readonly Context _context = new Context();
    private readonly StringWriter _out = new StringWriter();
    /// <summary>
    /// Saved before SetOut replaces it, so Dispose can put it back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    public readonly string Root = Directory.CreateTempSubdirectory("vfg-test").FullName;
    public object Plugin;

    public Run(string cfg = null)
    {
        Console.SetOut(_out);
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        if (cfg != null) File.WriteAllText(Cfg, cfg);
    }

    public string Cfg => Path.Combine(Root, "BepInEx", "config", "ru.renvitia.valheimframegen.cfg");
    public string Log => _out.ToString();
    /// <summary>Where a native library name leads instead of the stand-in.</summary>
    public string NativeInstead { set => _context.Instead = value; }

    /// <summary>
    /// Host.Start gets the root so it finds the BepInEx folder there, and its return value becomes
    /// Plugin, which the destroy tests pass to UnityEngine.Object.Destroy.
    /// </summary>
    public Run Start()
    {
        Plugin = Call("Host", "Start", Root);
        return this;
    }

    public Run Frames(int count)
    {
        for (var i = 0; i < count; i++) Call("Host", "Frame");
        return this;
    }

    public void Press(string key) => Call("UnityEngine.Input", "Press", Enum("UnityEngine.KeyCode", key));

    /// <summary>
    /// Searches Own in order and returns the type from the first assembly that has it; First throws
    /// when none does.
    /// </summary>
    public Type Type(string name) => Own.Select(a => _context.LoadFromAssemblyName(new AssemblyName(a)).GetType(name))
        .First(t => t != null);

    public object Enum(string type, string name) => System.Enum.Parse(Type(type), name);

    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

    // a static member by type name, or an instance member of an object
    public object Get(object on, string member)
    {
        // A string names a type whose static member is wanted; any other object is read through
        // its own runtime type.
        var (type, target) = on is string name ? (Type(name), null) : (on.GetType(), on);
        var field = type.GetField(member, Any);
        // A field is tried first, then a property, and a name that is neither makes GetProperty
        // return null and the call throw.
        return field != null ? field.GetValue(target) : type.GetProperty(member, Any).GetValue(target);
    }

    public void Set(object on, string member, object value)
    {
        var (type, target) = on is string name ? (Type(name), null) : (on.GetType(), on);
        var field = type.GetField(member, Any);
        if (field != null) field.SetValue(target, value);
        else type.GetProperty(member, Any).SetValue(target, value);
    }

    public object Call(object on, string method, params object[] args)
    {
        var (type, target) = on is string name ? (Type(name), null) : (on.GetType(), on);
        // Picks the first method whose name and argument count match, so overloads with the same
        // count are not told apart.
        return type.GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
    }

    public object Find(string type)
        => Type("UnityEngine.Object").GetMethod("FindAnyObjectByType").MakeGenericMethod(Type(type)).Invoke(null, null);

    /// <summary>A plug-in static by name.</summary>
    public object this[string member] => Get("ValheimFrameGen.Plugin", member);

    /// <summary>A setting's value by its static field.</summary>
    public object Setting(string field) => Get(this[field], "Value");

    public void Dispose()
    {
        Console.SetOut(_console);
        // Recursive delete removes the config and anything else the run wrote under the root.
        Directory.Delete(Root, true);
    }

    private sealed class Context : AssemblyLoadContext
    {
        public string Instead;
        protected override Assembly Load(AssemblyName name)
            => Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        protected override IntPtr LoadUnmanagedDll(string name)
            => Instead != null && name.StartsWith("ValheimFrameGen") ? NativeLibrary.Load(Instead) : IntPtr.Zero;
    }
}
