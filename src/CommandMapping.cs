namespace ajaxLib
{
    /// <summary>
    /// Base for commands; override Execute, and override SecurityCheckpoint to restrict access,
    /// since the default allows every request.
    /// </summary>
    public class CommandMapping : MappingBase
    {
        public CommandMapping()
        {
        }

        /// <summary>
        /// template method, executes the query with the given parameter.
        /// </summary>
        /// <param name="args"></param>
        public virtual void Execute(CommandRequestArgs args) { }

        public virtual void Init(CommandRequestArgs args) { }

        /// <summary>
        /// checks whether the current session is granted access rights to this query method.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public virtual bool SecurityCheckpoint(CommandRequestArgs args) { return true; }
    }
}
