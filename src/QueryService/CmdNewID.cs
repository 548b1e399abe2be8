/*
 * Answers the "new-id" command with a fresh GUID string in result.data and drops the "ok" message
 * from the response.
 */
using System;

namespace ajaxLib.QueryService
{
    public class CmdNewID : CommandMapping
    {
        public override string code { get { return "new-id"; } set { } }

        public override void Execute(CommandRequestArgs args)
        {
            args.result.data = Guid.NewGuid().ToString();
            args.result.msg = "ok";
            args.result.ignore_ok_msg = true;
        }
    }
}
