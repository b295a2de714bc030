// Stand-in for COM activation by CLSID (Type.GetTypeFromCLSID), which Mono does not do: the class is
// found where regasm registers a managed COM class, HKLM\SOFTWARE\Classes\CLSID\{clsid}\InprocServer32
// values Class and Assembly (scripts/seed-registry.sh registers FileDirectory there).
using System;
using Microsoft.Win32;

namespace LANDETRO.UserLookups
{
    public class ComActivation
    {
        public static Type GetTypeFromCLSID(Guid clsid)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format("SOFTWARE\\Classes\\CLSID\\{{{0}}}\\InprocServer32", clsid));
            if (key == null)
                return Type.GetTypeFromCLSID(clsid);
            return Type.GetType(String.Format("{0}, {1}", key.GetValue("Class"), key.GetValue("Assembly")), true);
        }
    }
}
