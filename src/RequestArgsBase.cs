/*
 * Holds per-request state: the HTTP context, the connection, the request's "code" value that
 * serves as the default cache key, a unique id and a lazily created CAdapter that Dispose
 * releases.
 */
using System;
using System.Data;
using System.Web;
using Celestial.Common;
using Newtonsoft.Json.Linq;
using Celestial.DB.DataLib;

namespace ajaxLib {
    public class RequestArgsBase : IDisposable {
        private Celestial.DB.DataLib.CAdapter _ad;

        public IDbConnection cn { get; private set; }
        public HttpContext context { get; private set; }
        public string code { get; private set; }
        public Guid request_id { get; private set; }

        /// <summary>
        /// Construct an Empty RequestArgsBase for unit test only
        /// </summary>
        public RequestArgsBase() {
            request_id = Guid.NewGuid();
        }

        public RequestArgsBase(HttpContext context, IDbConnection cn) {
            this.context = context;
            this.cn = cn;
            // A missing code becomes an empty string, so GetCacheKey never returns null here.
            code = context.Request["code"];
            if (String.IsNullOrEmpty(code)) { code = string.Empty; }
            request_id = Guid.NewGuid();
        }

        public virtual string GetCacheKey() {
            return code;
        }

        public void ChangeCode(string c) {
            code = c;
        }

        public void ChangeContext(HttpContext context) {
            this.context = context;
        }

        public void ChangeDb(IDbConnection cn) {
            this.cn = cn;
        }

        public void SetAdapter(CAdapter ad) {
            _ad = ad;
        }

        /// <summary>
        /// Builds the adapter from the current connection on first use; a later ChangeDb does not
        /// replace it.
        /// </summary>
        public CAdapter GetAdapter() {
            if (_ad == null) {
                _ad = new CAdapter(cn, null);
            }
            return _ad;
        }

        /// <summary>
        /// Disposes only the adapter, including one given through SetAdapter; the connection is
        /// left to its owner.
        /// </summary>
        public void Dispose() {
            if (_ad != null) {
                _ad.Dispose();
                _ad = null;
            }
        }

        public MappingBase CmdMap { get; set; }
    }//end class RquestArgsBase

}
