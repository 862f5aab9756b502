/*
 * For each registrable class in an assembly, this writes a CLSID key and an InprocServer32 subkey
 * that directs COM to the .NET runtime loader. Where the class has a ProgId, it also writes links
 * both ways between the ProgId and the CLSID. Every key goes under the root and subkey given to
 * the constructor.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Yahoo.Messenger.SelreVio
{
    // A per-user RegAsm: writes the COM registration of an assembly's registrable classes under
    // root\subkey (e.g. HKCU\Software\Classes) instead of HKEY_CLASSES_ROOT.
    public class MyRegServices : RegistrationServices
    {
        private RegistryKey _root;
        private string _subkey;

        /// <summary>
        /// The root must be open for writing, because every key is created beneath it.
        /// </summary>
        public MyRegServices(RegistryKey root, string subkey)
        {
            _root = root;
            _subkey = subkey;
        }

        /// <summary>
        /// Returns true once any class is registered. An assembly with no registrable classes gives
        /// false. The flags are checked only for SetCodeBase.
        /// </summary>
        public override bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            bool registered = false;
            foreach (Type t in GetRegistrableTypesInAssembly(assembly))
            {
                if (!t.IsClass)
                    continue;
                // The "B" format puts the GUID in braces, and it is then upper-cased. The same
                // string is written under the ProgId key.
                string clsid = t.GUID.ToString("B").ToUpperInvariant();
                string progId = GetProgIdForType(t);
                using (RegistryKey key = _root.CreateSubKey(_subkey + @"\CLSID\" + clsid))
                {
                    key.SetValue("", t.FullName);
                    using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                    {
                        // mscoree.dll is the runtime shim, and it loads the class named by Class
                        // from the assembly named by Assembly.
                        server.SetValue("", "mscoree.dll");
                        server.SetValue("ThreadingModel", "Both");
                        server.SetValue("Class", t.FullName);
                        server.SetValue("Assembly", assembly.FullName);
                        server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                        if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                            server.SetValue("CodeBase", assembly.CodeBase);
                    }
                    // A type without a ProgId gets no ProgId entries. Otherwise the CLSID key
                    // names the ProgId, and the ProgId key names the CLSID.
                    if (!string.IsNullOrEmpty(progId))
                    {
                        using (RegistryKey p = key.CreateSubKey("ProgId"))
                            p.SetValue("", progId);
                        using (RegistryKey p = _root.CreateSubKey(_subkey + @"\" + progId + @"\CLSID"))
                            p.SetValue("", clsid);
                    }
                }
                registered = true;
            }
            return registered;
        }
    }
}
