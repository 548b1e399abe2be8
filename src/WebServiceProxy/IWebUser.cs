/*
 * Contract for a web user carrying a settable session identifier.
 */
using System;

namespace ajaxLib.WebServiceProxy
{
    public interface IWebUser
    {
        /// <summary>
        /// Settable, so implementers must allow replacing the session.
        /// </summary>
        Guid SessionID { get; set; }
    }
}
