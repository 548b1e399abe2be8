/*
 * Lets a command take its request payload as a typed object T and pass it to a delegate. Execute
 * reads the "jsondata" token that queryBase0.DoProcessRequest put in args.Data, deserializes it
 * with NullToDefaultConverter, and resolves the action name. It then calls HandleRequest with the
 * request, its adapter, the action and the object. A validation failure returns its message
 * without logging, and other exceptions are logged and returned as the message.
 * NullToDefaultConverter maps null or empty JSON values to DateTime.MinValue, Guid.Empty or 0 when
 * reading, and writes the first two back out as null.
 */
using Celestial.Common;
using Celestial.DB.DataLib;
using Celestial.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;


namespace ajaxLib.QueryService
{
    public class CmdWithDataClassBase<T> : CommandMapping, IDisposable where T : class,new()
    {
        /// <summary>
        /// Must be assigned before Execute runs, because it is the only place where the request is
        /// actually handled.
        /// </summary>
        public Action<CommandRequestArgs, CAdapter, string, object> HandleRequest { get; set; }
        public override void Execute(CommandRequestArgs args)
        {
            args.context.ItsJSONContent();
            try
            {
                // The "as" cast gives null when "jsondata" is not a JSON object, and the exception
                // that follows is caught below and returned as the message.
                var joStr = args.Data["jsondata"] as JObject;
                var o = JsonConvert.DeserializeObject<T>(joStr.ToString(), new NullToDefaultConverter());

                var axn = args.GetAxn();
                // The action from the request takes precedence, and the payload's own "axn"
                // property is used only when the request carries none.
                if (axn.IsEmpty())
                {
                    axn = o._GetPropValue("axn").ToStr();
                }

                HandleRequest(args, args.GetAdapter(), axn, o);
                if (args.result.msg.IsEmpty())
                {
                    // set to "ok" only if msg is empty, otherwise keep it
                    args.result.msg = "ok";

                }
            }
            catch (CValidationException ex)
            {
                args.result.msg = ex.Message;
            }
            catch (Exception x)
            {
                // On .NET Framework a ThreadAbortException is raised again at the end of the catch
                // anyway, so only the message is set for it.
                if (x is System.Threading.ThreadAbortException == false)
                {
                    CLogEx.AppendError(x); // we don't want the log to be polluted with this
                }
                args.result.msg = x.Message;
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class NullToDefaultConverter : JsonConverter
    {
        /// <summary>
        /// Only exact DateTime, Guid and int fields use this converter, so nullable versions such
        /// as int? keep the serializer's normal handling.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(Guid) || objectType == typeof(int);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            // Both JSON null and an empty string become the type's default, so {"start":""} for a
            // DateTime field gives DateTime.MinValue instead of a parse error.
            if (token == null || token.Type == JTokenType.Null)
            {
                if (objectType == typeof(DateTime)) return DateTime.MinValue; // 0001-01-01 00:00:00
                if (objectType == typeof(Guid)) return Guid.Empty;
                if (objectType == typeof(int)) return 0; // int
                
            }else if (token.Type == JTokenType.String && ( ((JValue)token).Value.IsEmpty() ))
            {
                if (objectType == typeof(DateTime)) return DateTime.MinValue; // 0001-01-01 00:00:00
                if (objectType == typeof(Guid)) return Guid.Empty;
                if (objectType == typeof(int)) return 0; // int
            }

            // Any other token, including a non-empty string, is converted normally and can still
            // throw on bad input.
            return token.ToObject(objectType);
        }

        /// <summary>
        /// Reverses ReadJson for DateTime.MinValue and Guid.Empty by writing null. An int 0 is
        /// still written as 0.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value.GetType() == typeof(DateTime) && value.ToDate() == DateTime.MinValue)
            {
                writer.WriteNull();
            }
            else
            if (value.GetType() == typeof(Guid) && value.ToGuid() == Guid.Empty)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(value);
            }
        }
    }
}
