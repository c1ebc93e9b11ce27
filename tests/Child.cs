using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

// each test runs in a process of its own: Harmony builds its patches against the patched types found by
// assembly name, so two loads of the plug-in and its stand-ins cannot share one process
static class Child
{
    private const string Mark = "VALHEIMFRAMEGEN_TEST_CHILD";

    /// <summary>In the test runner: runs the calling test in a new process and fails with its output; in
    /// that process: false, so the test's body runs.</summary>
    public static bool Spawned(params object[] args)
    {
        if (Environment.GetEnvironmentVariable(Mark) != null) return false;
        var test = new StackFrame(1).GetMethod();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "exec", typeof(Child).Assembly.Location, test.DeclaringType.FullName, test.Name }
                     .Concat(args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))))
            start.ArgumentList.Add(arg);
        start.Environment[Mark] = "1";
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new Xunit.Sdk.XunitException(error.Result + output);
        return true;
    }

    public static int Main(string[] args)
    {
        var type = typeof(Child).Assembly.GetType(args[0]);
        var method = type.GetMethod(args[1]);
        var values = method.GetParameters()
            .Select((p, i) => Convert.ChangeType(args[2 + i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        try
        {
            method.Invoke(Activator.CreateInstance(type), values);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
            return 1;
        }
    }
}
