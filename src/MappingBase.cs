using System.Linq;
using System.Data;

namespace ajaxLib {
    /// <summary>
    /// Maping base class
    /// </summary>
    public class MappingBase {
        /// <summary>
        /// Get or set the code of the current mapping
        /// </summary>
        public virtual string code { get; set; }

        /// <summary>
        /// Extracts arguments from request context. This is the place to read value from user and 
        /// validate it
        /// </summary>
        /// <param name="args"></param>
        public virtual void ExtractArgs(RequestArgsBase args) {

        }

        /// <summary>
        /// Before execute command.
        /// </summary>
        /// <param name="args"></param>
        public virtual void BeforeExec(RequestArgsBase args, IDbCommand cmd) {

        }

        /// <summary>
        /// After execute command
        /// </summary>
        /// <param name="args"></param>
        public virtual void AfterExec(RequestArgsBase args) {

        }
    }
}
