// Stand-in for the maker's Celestial.Security library, which no registry serves: only the member
// that ajaxLib calls, written from its caller.
using System;

namespace Celestial.Security
{
    public static class CPermission
    {
        private static readonly string[] _axn = { "list", "view", "add", "edit", "delete" };

        /// <summary>
        /// The action's number for a permission check: list=1, view=2, add=3, edit=4, delete=5,
        /// anything else 0.
        /// </summary>
        public static int TranslateAxn(string axn)
        {
            return Array.FindIndex(_axn, n => string.Equals(n, axn, StringComparison.OrdinalIgnoreCase)) + 1;
        }
    }
}
