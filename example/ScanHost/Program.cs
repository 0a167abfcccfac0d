// Stands in for the native host: that program starts the CLR with CustomAppDomainManager as its
// domain manager and calls ICustomAppDomainManager through COM. Mono installs no domain manager,
// so this one creates it, calls InitializeNewDomain as the runtime would, then calls the members
// named on its command line, each followed by its own arguments.
using System;
using System.Reflection;
using ScanAppDomainManager;

namespace ScanHost
{
    class Program
    {
        static int Main(string[] AArgs)
        {
            ICustomAppDomainManager manager = new CustomAppDomainManager();
            manager.InitializeNewDomain(AppDomain.CurrentDomain.SetupInformation);
            int i = 0;
            while (i < AArgs.Length)
            {
                MethodInfo method = typeof(ICustomAppDomainManager).GetMethod(AArgs[i]);
                if (method == null)
                {
                    Console.Error.WriteLine("Unknown member {0}", AArgs[i]);
                    return 1;
                }
                ParameterInfo[] parameters = method.GetParameters();
                int first = i + 1;
                i = first + parameters.Length;
                try
                {
                    object[] values = new object[parameters.Length];
                    for (int p = 0; p < parameters.Length; p++)
                        values[p] = Convert.ChangeType(AArgs[first + p], parameters[p].ParameterType);
                    object result = method.Invoke(manager, values);
                    if (method.ReturnType != typeof(void))
                        Console.WriteLine("{0} = {1}", method.Name, result);
                }
                catch (Exception e)
                {
                    while (e.InnerException != null)
                        e = e.InnerException;
                    Console.Error.WriteLine(e.Message);
                }
            }
            return 0;
        }
    }
}
