/*
 * Plain data: a remarks string and a list of items, each pairing a code with a file name.
 */
using System.Collections.Generic;

namespace ajaxLib
{
    public class MinifyFile
    {
        public string remarks { get; set; }
        public List<MinifyItem> files { get; set; }
    }

    public class MinifyItem
    {
        public string code { get; set; }
        public string file_name { get; set; }
    }
}
