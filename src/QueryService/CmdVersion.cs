using Celestial.Common;
using System.Diagnostics;

namespace ajaxLib.QueryService
{
    public class CmdVersion : CommandMapping
    {
        public override string code { get { return "version"; } set { } }

        public override void Execute(CommandRequestArgs args)
        {
            args.result.data = GetAppInfo();
            args.result.msg = "ok";
            args.result.ignore_ok_msg = true;
        }

        /// <summary>
        /// Returns "?" when the setting is empty, and null when no version info comes back.
        /// </summary>
        public static object GetAppInfo()
        {
            string dllName = CFuncs.ReadConfig("main_dll_name");
            if (dllName.IsEmpty())
                return "?";
            // The "bin\" subfolder is tried first. If nothing is there, the path in the app
            // directory itself is used without a further existence check.
            string p = CFuncs.GetAppDir() + @"bin\" + dllName;
            if (!CFuncs.IsFileExists(p))
            {
                p = CFuncs.GetAppDir() + dllName;
            }
            FileVersionInfo a = CFuncs.GetDllVersionInfo(p);
            if (a != null)
            {
                return new q<string, string, string, string>(a.ProductName, a.ProductVersion, a.LegalCopyright, a.CompanyName);
            }
            return null;
        }

      
    }
}
