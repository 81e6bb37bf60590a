/*
 * Relative endpoint paths held as const strings: a WebSocket connect path, register paths under
 * dsc/api/register, a delete path and a channel send path. Because they are const, their values
 * are compiled into every calling assembly.
 */
namespace Ralmefen.DNA.Common
{
    public class CommonAppSettings
    {
        #region CommonAppSettings1
        public const string WebSocketUrl = "api/channel/connect";
        public const string RegisterAPIQueryInfo = "dsc/api/register/queryDnaRegistrationInfo";
        public const string RegisterAPIRegister = "dsc/api/register/registerDna";
        public const string UpdateAPIRegister = "dsc/api/register/updateDna";
        public const string DeleteAPI = "sso/v1/authc/dna?registrationId";
        public const string UpdateTokenAPI = "dsc/api/register/refreshDcsToken";
        public const string DCSEventAPI = "api/channel/send";
        #endregion CommonAppSettings1
    }
}
