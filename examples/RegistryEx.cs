using System;

namespace K2Tools.Examples
{
    // SystemEx.RegistryEx: RegistryEx <path> <name> [value] reads a machine setting with a
    // default when it is missing, and writes it when a value is given.
    public static class RegistryEx
    {
        public static void Run(string[] args)
        {
            if (args.Length > 2)
                SystemEx.RegistryEx.WriteMachineSetting(args[0], args[1], args[2]);
            Console.WriteLine("{0}\\{1} = {2}", args[0], args[1], SystemEx.RegistryEx.ReadMachineSetting(args[0], args[1], "(default)"));
        }
    }
}
