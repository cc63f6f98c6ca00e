// Stand-in for regasm.exe, the assembly registration tool the installer action runs, which cannot be had here.
// It does not touch any registry: it checks that the assembly it was given loads as an assembly and
// records the registration it was asked for, one line per run, in regasm.registrations.txt beside itself.
using System;
using System.IO;
using System.Reflection;

namespace Regasm
{
    /// <summary>
    /// Main parses only /codebase and /tlb, checks that the file loads as an assembly, and appends
    /// one tab-separated line to the registrations file; each error exits 100.
    /// </summary>
    public static class Program
    {
        public const string RegistrationsFile = "regasm.registrations.txt";

        public static int Main(string[] args)
        {
            bool codebase = false;
            string tlb = null;
            string assemblyPath = null;
            foreach (string arg in args)
            {
                string option = arg.ToLowerInvariant();
                if (option == "/codebase" || option == "-codebase")
                {
                    codebase = true;
                }
                else if (option == "/tlb" || option == "-tlb")
                {
                    tlb = "";
                }
                else if (option.StartsWith("/tlb:") || option.StartsWith("-tlb:"))
                {
                    tlb = arg.Substring(5);
                }
                else if (assemblyPath == null)
                {
                    assemblyPath = arg;
                }
                else
                {
                    Console.Error.WriteLine("RegAsm : error: more than one assembly given: " + arg);
                    return 100;
                }
            }

            if (assemblyPath == null)
            {
                Console.Error.WriteLine("RegAsm : error: no assembly given");
                return 100;
            }

            string fullPath = Path.GetFullPath(assemblyPath);
            if (!File.Exists(fullPath))
            {
                Console.Error.WriteLine("RegAsm : error: unable to locate input assembly '" + fullPath + "'");
                return 100;
            }

            AssemblyName name;
            try
            {
                name = AssemblyName.GetAssemblyName(fullPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RegAsm : error: failed to load '" + fullPath + "': " + ex.Message);
                return 100;
            }

            if (tlb == "")
            {
                tlb = Path.ChangeExtension(fullPath, ".tlb");
            }

            string line = "regasm=" + Path.GetFullPath(Assembly.GetExecutingAssembly().Location)
                + "\tassembly=" + fullPath
                + "\tname=" + name.FullName
                + "\tcodebase=" + codebase
                + "\ttlb=" + (tlb ?? "");
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RegistrationsFile), line + Environment.NewLine);
            Console.WriteLine("Types registered successfully");
            return 0;
        }
    }
}
