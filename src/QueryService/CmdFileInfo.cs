/*
 * Reports the last-modified time of each web resource file listed by the minify configuration. The
 * file list comes from MinifyFileHandlerBase.GetMinifyInfo(), and each name is resolved against
 * the application directory. The resulting dictionary is built inside the factory passed to
 * CFuncs.Cache_GetItem under the key "file-info", and the dictionary that call returns becomes the
 * response list. Files that are missing or unreadable are logged and left out.
 */
using Celestial.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace ajaxLib.QueryService
{
    public class CmdFileInfo : CommandMapping
    {
        public override string code { get { return "file-info"; } set { } }

        public override void Execute(CommandRequestArgs args)
        {
            var mini = MinifyFileHandlerBase.GetMinifyInfo();
            // With no minify info the command returns at once, leaving result.list and result.msg
            // unset.
            if (mini == null) return;

            var dict = CFuncs.Cache_GetItem("file-info", () =>
            {
                var l = new Dictionary<string, string>();
                var appDir = CFuncs.GetAppDir();
                foreach (var m in mini.files)
                {
                    string s = m.file_name;
                    string s2 = string.Empty;
                    // A leading "~/" is cut off with Mid(2) before the name is joined to the app
                    // directory and its slashes are turned into backslashes, so "~/js/app.js" is
                    // looked up as appDir joined with "js\app.js".
                    if (s.StartsWith("~/"))
                        s = s.Mid(2);
                    s = Path.Combine(appDir, s.Replace("/", "\\"));
                    if (CFuncs.IsFileExists(s))
                    {
                        try
                        {
                            var dt = CFuncs.GetFileModificationTime(s);
                            // The key is CFuncs.GetFileName of the configured name rather than the
                            // full path, so when two listed files give the same key, the later one
                            // overwrites the earlier.
                            l[CFuncs.GetFileName(m.file_name)] = dt.FmtToSysDateTime();
                        }
                        catch (Exception x)
                        {
                            CLogEx.AppendError("Failed to access the web resoure file '{0}'. Error: {1}".FormatString(s, x.Message));
                        }
                    }
                    else
                    {
                        CLogEx.AppendError("The web resoure file does not exists: {0}".FormatString(s));
                    }
                    

                }

                return l;

            }) as Dictionary<string, string>;

            args.result.list = dict;
            args.result.msg = "ok";
        }
    }


}
