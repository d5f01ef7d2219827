using System;
using System.Linq;
using System.Reflection;

namespace K2Tools.Examples
{
    /// <summary>
    /// Runs one short example of a library job that no program of the project reaches:
    /// Examples.exe &lt;name&gt; [args]. Each example is a static class of this namespace with Run(string[]).
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Type example = args.Length == 0 ? null : typeof(Program).Assembly.GetType("K2Tools.Examples." + args[0]);
            if (example == null || example.GetMethod("Run") == null)
            {
                Console.WriteLine("usage: Examples.exe <name> [args]; names:");
                foreach (Type t in typeof(Program).Assembly.GetTypes().Where(t => t.GetMethod("Run") != null).OrderBy(t => t.Name))
                    Console.WriteLine("  " + t.Name);
                return 1;
            }
            try
            {
                example.GetMethod("Run").Invoke(null, new object[] { args.Skip(1).ToArray() });
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("{0}: {1}", ex.InnerException.GetType().Name, ex.InnerException.Message);
                return 1;
            }
            return 0;
        }
    }
}
