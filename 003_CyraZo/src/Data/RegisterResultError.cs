/*
 * Immutable error deserialized from JSON: a code, a type and a message, the message taken from the
 * "msg" field.
 */
using CyraZo.Data;
using CyraZo.ViewModels.Device;
using Newtonsoft.Json;

namespace CyraZo.Data
{
    public class RegisterResultError
    {
        [JsonConstructor]
        public RegisterResultError(int code, string type, string message)
        {
            Code = code;
            Type = type;
            Message = message;
        }

        [JsonProperty("code")] 
        public int Code { get; }

        [JsonProperty("type")] 
        public string Type { get; }

        [JsonProperty("msg")] 
        public string Message { get; }
    }
}
