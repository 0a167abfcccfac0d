/*
 * Hosts a scanner bridge object in a separate application domain and exposes its operations to COM
 * callers. Run is a one-shot path: it creates a domain, calls Init and ShowInfo on the bridge by
 * reflection, logs the results and unloads the domain in its finally block. LoadScanModule instead
 * keeps the domain and bridge in fields, so the forwarding methods from ShowInfo down can reach
 * them later. Each of those calls the bridge method of the same name through InvokeMember, turning
 * a null result into "", false or 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;

namespace ScanAppDomainManager
{
    [Guid("0C19678A-CE6C-487B-AD36-0A8B7D7CC035")]
    [ComVisible(true)]
    public sealed class CustomAppDomainManager : AppDomainManager, ICustomAppDomainManager
    {
        /// <summary>
        /// Domain created by LoadScanModule; null means none is loaded, which ReleaseScanModule
        /// tests before unloading.
        /// </summary>
        private AppDomain mAppDom = null;
        /// <summary>
        /// Bridge object inside mAppDom, reached only by reflection so no compile-time reference to
        /// ScanBridge is needed. Every forwarder dereferences it, so calling one before a
        /// successful LoadScanModule throws NullReferenceException. ReleaseScanModule clears only
        /// mAppDom, not this field.
        /// </summary>
        private Object mScanbdg;

        public CustomAppDomainManager()
        {
            Console.WriteLine("*** Instantiated CustomAppDomainManager");
        }

        public override void InitializeNewDomain(AppDomainSetup appDomainInfo)
        {
            Console.WriteLine("*** InitializeNewDomain");
            // RegisterWithHost asks the runtime to register this manager with the unmanaged host
            // when the domain is set up.
            InitializationFlags = AppDomainManagerInitializationOptions.RegisterWithHost;
        }

        public override AppDomain CreateDomain(string friendlyName, System.Security.Policy.Evidence securityInfo, AppDomainSetup appDomainInfo)
        {
            // Delegates creation to the base class and adds only a console trace.
            AppDomain a = base.CreateDomain(friendlyName, securityInfo, appDomainInfo);
            Console.WriteLine("*** Created AppDomain {0}", friendlyName);
            return a;
        }

        public void Run(string assemblyFilename, string friendlyName)
        {
            // The path is only checked for existence; the bridge is loaded by the fixed assembly
            // display name below, not from this file.
            if (!File.Exists(assemblyFilename))
            {
                System.Diagnostics.Trace.WriteLine("Application cannot be found");
                Console.Error.WriteLine("Application cannot be found");
                return;
            }
            AppDomain appdom = null;
            try
            {
                appdom = AppDomain.CreateDomain(friendlyName);

                // Creates ScanBridge.ScanBdg inside the new domain and returns the object for this
                // domain to call into.
                Object scanbdg = appdom.CreateInstanceAndUnwrap("ScanBridge, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "ScanBridge.ScanBdg");
                
                Console.Error.WriteLine(scanbdg.GetType().FullName);
                // Diagnostic listing of the bridge's public method names on standard error.
                foreach (MethodInfo m in scanbdg.GetType().GetMethods())
                    Console.Error.WriteLine("Method = <" + m.Name + ">");

                Object result;
                // A null argument array calls the parameterless public method by name; a missing
                // method or a failure inside it throws, and the catch below prints the message.
                result = scanbdg.GetType().InvokeMember("Init", BindingFlags.InvokeMethod, null, scanbdg, null);
                if (result != null)
                {
                    Console.Error.WriteLine("result = " + result.ToString());
                }

                result = scanbdg.GetType().InvokeMember("ShowInfo", BindingFlags.InvokeMethod, null, scanbdg, null);
                if (result != null)
                {
                    Console.Error.WriteLine("result = " + result.ToString());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
            finally
            {
                // Runs on success and failure alike; appdom is still null only if CreateDomain
                // itself threw.
                if (appdom != null)
                {
                    AppDomain.Unload(appdom);
                    Console.WriteLine("*** Unloaded AppDomain {0}", friendlyName);
                }
            }
        }

        /// <summary>
        /// Unlike Run, leaves the domain loaded in mAppDom and mScanbdg until ReleaseScanModule or
        /// the next load, which unloads it first. A missing file or a load failure only writes a
        /// message, leaving mScanbdg as before.
        /// </summary>
        public void LoadScanModule(string assemblyFilename)
        {
            if (!File.Exists(assemblyFilename))
            {
                System.Diagnostics.Trace.WriteLine("Application cannot be found");
                Console.Error.WriteLine("Application cannot be found");
                return;
            }
            try
            {
                // Unloads any earlier domain before mAppDom is overwritten, so at most one
                // "scanmoduleapp" domain is held at a time.
                ReleaseScanModule();
                mAppDom = AppDomain.CreateDomain("scanmoduleapp");

                mScanbdg = mAppDom.CreateInstanceAndUnwrap("ScanBridge, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "ScanBridge.ScanBdg");

                Console.Error.WriteLine(mScanbdg.GetType().FullName);
                foreach (MethodInfo m in mScanbdg.GetType().GetMethods())
                    Console.Error.WriteLine("Method = <" + m.Name + ">");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        public void ReleaseScanModule()
        {
            
            // The null check makes repeated calls harmless, since the field is cleared right after
            // unloading.
            if (mAppDom != null)
            {
                AppDomain.Unload(mAppDom);
                mAppDom = null;
                Console.WriteLine("*** Unloaded AppDomain {0}", "scanmoduleapp");
            }
        }

        public string ShowInfo()
        {
            Object result = mScanbdg.GetType().InvokeMember("ShowInfo", BindingFlags.InvokeMethod, null, mScanbdg, null);
            if (result != null)
            {
                // The cast throws InvalidCastException if the bridge returns anything other than a
                // string.
                return ((string)result);
            }
            return "";
        }

        public void Init()
        {
            mScanbdg.GetType().InvokeMember("Init", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }

        public int GetDeviceCount()
        {
            // Unlike the other forwarders, any exception here is swallowed and reported as zero
            // devices.
            try
            {
                Object result = mScanbdg.GetType().InvokeMember("GetDeviceCount", BindingFlags.InvokeMethod, null, mScanbdg, null);
                int iresult;
                // Parses the result's text, so any integer-looking value works: a result of 3
                // gives "3" and returns 3, while non-numeric text or null falls through to 0.
                if ((result != null) && int.TryParse(result.ToString(), out iresult))
                {
                    return iresult;
                }
            }
            catch
            {
                return 0;
            }
            return 0;
        }

        public string GetDeviceNameAndDevIDByIndex(int AIndex)
        {
            // The index is boxed into the argument array; InvokeMember matches the bridge method
            // by name and argument types.
            Object result = mScanbdg.GetType().InvokeMember("GetDeviceNameAndDevIDByIndex", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { AIndex });
            if(result != null)
            {
                return ((string)result);
            }
            return "";
        }

        public bool ScanPages(string AScannerID)
        {
            Object result = mScanbdg.GetType().InvokeMember("ScanPages", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { AScannerID });
            if (result != null)
            {
                // Unboxing cast; a non-bool result throws InvalidCastException.
                return ((bool)result);
            }
            return false;
        }

        public void SetTempDirectory(string ADirectory)
        {
            mScanbdg.GetType().InvokeMember("SetTempDirectory", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { ADirectory });
        }

        public void ShowScanUI(bool AShow)
        {
            mScanbdg.GetType().InvokeMember("ShowScanUI", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { AShow });
        }

        /// <summary>
        /// Like the other void forwarders below, the result is discarded and an exception thrown
        /// inside the bridge reaches the caller wrapped in TargetInvocationException.
        /// </summary>
        public void SetMonochrome()
        {
            mScanbdg.GetType().InvokeMember("SetMonochrome", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }
        public void SetGray()
        {
            mScanbdg.GetType().InvokeMember("SetGray", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }
        public void SetRGB()
        {
            mScanbdg.GetType().InvokeMember("SetRGB", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }
        public void SetDPI(int AValue)
        {
            mScanbdg.GetType().InvokeMember("SetDPI", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { AValue });
        }

        public void SetDuplex(bool AValue)
        {
            mScanbdg.GetType().InvokeMember("SetDuplex", BindingFlags.InvokeMethod, null, mScanbdg, new object[] { AValue });
        }

        public bool HasScannedImage()
        {
            Object result = mScanbdg.GetType().InvokeMember("HasScannedImage", BindingFlags.InvokeMethod, null, mScanbdg, null);
            if (result != null)
            {
                return ((bool)result);
            }
            return false;
        }

        public bool DoneScan()
        {
            Object result = mScanbdg.GetType().InvokeMember("DoneScan", BindingFlags.InvokeMethod, null, mScanbdg, null);
            if (result != null)
            {
                return ((bool)result);
            }
            return false;
        }

        public string GetScannedImageFileNames()
        {
            // All scanned file names come back as one string, "" when the bridge returns null.
            Object result = mScanbdg.GetType().InvokeMember("GetScannedImageFileNames", BindingFlags.InvokeMethod, null, mScanbdg, null);
            if (result != null)
            {
                return ((string)result);
            }
            return "";
        }

        public void SetWIADriver()
        {
            mScanbdg.GetType().InvokeMember("SetWIADriver", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }
        
        public void SetTwainDriver()
        {
            mScanbdg.GetType().InvokeMember("SetTwainDriver", BindingFlags.InvokeMethod, null, mScanbdg, null);
        }
        

    }
}
