/*
 * Contract for one logon against the SSO server and the calls made during it. Apart from
 * CleanCookies, Initialize and GetTokenAssignmentFromCache, every call is asynchronous and returns
 * a DNARestResponse wrapping the server's answer. The logon's state, message channels, method
 * lists and parameter, is exposed as properties beside the calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// One logon against the SSO server (the /authc calls), set up per logon by Initialize.
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// The only settable member; every other property is read-only to callers.
        /// </summary>
        LogonProcedure LogonProcedure { get; set; }
        string Host { get; }
        List<AvailableMsgChannel> AvailableMsgChannels { get; }
        bool IsEmailChannelAvailable { get; }
        bool IsSMSChannelAvailable { get; }
        bool IsTwitterChannelAvailable { get; }
        bool IsVoiceChannelAvailable { get; }
        bool IsLastStep { get; }
        AuthcParameter Parameter { get; }
        List<AuthMethodObj> FirstAuthMethodList { get; }
        List<AuthcMethod> AuthcMethods { get; }

        void CleanCookies();
        void Initialize(AuthcParameter parameter);
        Task<DNARestResponse<ResultVerifyResult>> VerifyAsync(List<Credential> credentials);
        /// <summary>
        /// emergency defaults to false here and in UserLogonProcedureAsync, so the emergency path
        /// is taken only when a caller passes true.
        /// </summary>
        Task<DNARestResponse<ResultVerifyResult>> StartLogonAsync(bool emergency = false);
        Task<DNARestResponse<ResultBoolean>> HasIceLogonStepsAsync(string appName);
        Task<DNARestResponse<ResultVerifyResult>> UserLogonProcedureAsync(string loginName, string domainId, bool emergency = false);
        Task<DNARestResponse<ResultListTokenAssignment>> GetTokenAssignmentListAsync(string authMethod, string software = null, string authFunction = null);
        /// <summary>
        /// Returns a TokenAssignment directly rather than a task; tokenAssignmentId may be left
        /// null.
        /// </summary>
        TokenAssignment GetTokenAssignmentFromCache(string tokenId, string tokenAssignmentId = null);
        Task<DNARestResponse<ResultChallenge>> GetChallengeAsync(string tokenAssignmentId);
        Task<DNARestResponse<Result>> GetSitestampAsync();
        Task<DNARestResponse<ResultListQuestion>> GetQandAAsync();
        /// <summary>
        /// Unlike its neighbours, the payload is a plain bool rather than a result envelope.
        /// </summary>
        Task<DNARestResponse<bool>> HasAvailableChannelForODAsync();
        Task<DNARestResponse<ResultListAvailableMsgChannel>> GetAvailableChannelForTokenAsync(string action, string tokenAssingmentId);
        Task<DNARestResponse<Result>> SendOTPAsync(string recipient, string tokenAssigntmentId, string method, string password, string channel);
        Task<DNARestResponse<ResultPolicy>> GetPolicyAsync(string policyType);
        /// <summary>
        /// T is the token kind's state inside CheckTokenResult&lt;T&gt;, for example TypeSense for
        /// a face token; TrainToken and RestToken share this shape.
        /// </summary>
        Task<DNARestResponse<CheckTokenResult<T>>> CheckTokenAsync<T>(string tokenId);
        Task<DNARestResponse<ResultVerifyResult>> ChangeEventAsync(string oldValue, string newValue, string eventFlag, string tokenId);
        Task<DNARestResponse<ResultVerifyResult>> SetPinAsync(string pin, string tokenId);
        Task<DNARestResponse<ResultVerifyResult>> VerifyAuthorizationCodeAsync(string authCode, string tokenId);
        Task<DNARestResponse<Result>> SendActivationCodeAsync(string recipient, string tokenAssigntmentId, string channel);
        Task<DNARestResponse<Result>> SendAuthorisationCodeAsync(string recipient, string channel, string tokenId);
        Task<DNARestResponse<Result>> ActivateTokenAssignment(string tokenAssigntmentId, string code);
        /// <summary>
        /// Takes the same credential list and returns the same result type as VerifyAsync.
        /// </summary>
        Task<DNARestResponse<ResultVerifyResult>> SimpleVerify(List<Credential> credentials);
        Task<DNARestResponse<CheckTokenResult<T>>> TrainToken<T>(string tokenId, Credential credentials);
        Task<DNARestResponse<CheckTokenResult<T>>> RestToken<T>(string tokenId);
        /// <summary>
        /// Returns a ResultU2F for the given manufacturer and product codes and method;
        /// PreAuthenticate is the matching call on the authentication side.
        /// </summary>
        Task<DNARestResponse<ResultU2F>> PreRegisterDevice(string manufactureCode, string productCode, string method);
        /// <summary>
        /// The token argument is typed object, so any registration payload compiles.
        /// </summary>
        Task<DNARestResponse<ResultTokenAssignment>> RegisterDevice(object token, string manufactureCode, string productCode);
        Task<DNARestResponse<ResultTokenAssignment>> UpdateDevice(RegistrationDevice device);
        Task<DNARestResponse<ApplicationInfo>> GetApplicationByName(string name);
        Task<DNARestResponse<ResultU2F>> PreAuthenticate(string manufactureCode, string productCode, string method);
        /// <summary>
        /// CancelLogon answers with a SimpleResult, ResetLogon with a Result envelope.
        /// </summary>
        Task<DNARestResponse<SimpleResult>> CancelLogon();
        Task<DNARestResponse<Result>> ResetLogon();
        Task<DNARestResponse<ResultPolicy>> GetPolicyByTokenAsync(string tokenId);
    }
}
