/*
 * String values for two update message types, one for connection info and one for the access
 * token.
 */
namespace Ralmefen.DNA.Common.Models
{
    public class WssConstants
    {
        public const string UpdateMessageType = "UPDATE_CONN_INFO";
        public const string UpdateAccessTokenType = "UPDATE_ACCESS_TOKEN";
    }
}
