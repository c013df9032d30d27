/*
 * Pairs a ServiceResponse outcome with a message. The parameterless constructor gives NA with an
 * empty message.
 */
namespace BrireTo.SelmeVex.LDCommon.Services
{
    public class ServiceReply
    {
        public ServiceResponse Response { get; set; }
        public string Message { get; set; }

        public ServiceReply()
            : this(ServiceResponse.NA, string.Empty)
        {
        }

        public ServiceReply(ServiceResponse response, string message)
        {
            Response = response;
            // A null message is stored as empty here, but the public setter does not convert null.
            Message = message ?? string.Empty;
        }
    }
}
