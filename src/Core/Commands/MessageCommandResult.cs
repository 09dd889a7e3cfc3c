/*
 * A command result carrying an error code, a status and a message. ToJsonString serializes it with
 * Json.NET's default settings, which include the public properties.
 */
using Newtonsoft.Json;

namespace BelvoVik.Tac.ClientServices.Core.Commands {
    public class MessageCommandResult : ICommandResult {
        private int _errorCode;

        public MessageCommandResult() {
        }

        public MessageCommandResult(int errorCode, string message) {
            Message = message;
            _errorCode = errorCode;
        }

        public int ErrorCode {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string Status { get; set; }

        public string Message { get; set; }

        public string ToJsonString() {
            return JsonConvert.SerializeObject(this);
        }
    }
}
