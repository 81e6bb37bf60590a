/*
 * Wraps the SSO server's /authc REST endpoints for a multi-step logon, with one instance holding
 * one session's state. Initialize stores the parameters and a normalised host, then every request
 * method calls CheckInit first. CheckInit demands that Initialize has run and replaces the shared
 * cancellation source, which cancels the token given to the request before. Most methods build
 * query pairs, call the cookie-based rest service with the parameters' session id and return its
 * response unchanged. Two methods also keep results: GetTokenAssignmentListAsync fills a token
 * cache, and HasAvailableChannelForODAsync fills AvailableMsgChannels, which the channel flags
 * read.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private const string LogTag = "AuthenticatioService";
      
        private readonly IDeviceService _deviceService;
        private readonly ILoggerService _loggerService;

        private readonly ICookieRestService _restService;
        /// <summary>
        /// Token assignments gathered over every GetTokenAssignmentListAsync call, kept unique by
        /// Token.Id. Only StartLogonAsync clears it, so a new logon does not see assignments from
        /// the one before.
        /// </summary>
        private List<TokenAssignment> _tokenCache;
        /// <summary>
        /// Holds one source at a time. CheckInit replaces it before each request, and it stays null
        /// until the first request method runs.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public AuthenticationService(IDeviceService deviceService, ILoggerService loggerService, ICookieRestService restService)
        {
            _deviceService = deviceService;
            _loggerService = loggerService;
            _restService = restService;
            _tokenCache = new List<TokenAssignment>();
        }
        /// <summary>
        /// Set by the caller from outside this class. It starts as null, so IsLastStep,
        /// FirstAuthMethodList and AuthcMethods throw NullReferenceException until it is assigned.
        /// </summary>
        public LogonProcedure LogonProcedure { get; set; } = null;
        public string Host{ get; private set; }
        /// <summary>
        /// Stays null until HasAvailableChannelForODAsync gets a successful response. After that it
        /// holds only channels that have at least one token assignment where neither status is
        /// "DISABLED".
        /// </summary>
        public List<AvailableMsgChannel> AvailableMsgChannels { get; private set; } = null;
        /// <summary>
        /// These four flags are worked out again on each read from the current
        /// AvailableMsgChannels. They are all false before HasAvailableChannelForODAsync has filled
        /// the list.
        /// </summary>
        public bool IsEmailChannelAvailable { get  { return IsChannelAvailable(MessageChannelEnum.EMAIL); } }
        public bool IsSMSChannelAvailable { get { return IsChannelAvailable(MessageChannelEnum.SMS); } }
        public bool IsTwitterChannelAvailable { get { return IsChannelAvailable(MessageChannelEnum.TWITTER); } }
        public bool IsVoiceChannelAvailable { get { return IsChannelAvailable(MessageChannelEnum.VOICE); } }
        /// <summary>
        /// True when the current step number equals the total; for example, step 3 of 3 gives true
        /// and step 2 of 3 gives false.
        /// </summary>
        public bool IsLastStep { get { return LogonProcedure.CurrentStep == LogonProcedure.TotalSteps; } }
        public AuthcParameter Parameter { get; private set; } = null;
        /// <summary>
        /// Returns the first step's list as it stands, which can be null. When there are no steps
        /// it returns a new empty list, so callers can iterate it either way.
        /// </summary>
        public List<AuthMethodObj> FirstAuthMethodList
        {
            get
            {
                if (LogonProcedure.LogonStepList.Count > 0)
                {
                    return LogonProcedure.LogonStepList[0].AuthMethodList;
                }
                return new List<AuthMethodObj>();
            }
        }
        /// <summary>
        /// Projects the first step's methods into name and display-name pairs, building a new list
        /// on each read. It returns an empty list when there are no steps or when the first step's
        /// method list is null.
        /// </summary>
        public List<AuthcMethod> AuthcMethods
        {
            get
            {
                if (LogonProcedure.LogonStepList.Count <= 0 || LogonProcedure.LogonStepList[0].AuthMethodList == null)
                {
                    return new List<AuthcMethod>();
                }
                else
                {
                    return LogonProcedure.LogonStepList[0].AuthMethodList.Select(i => new AuthcMethod(i.Name, i.DisplayName)).ToList();
                }
            }
        }


        /// <summary>
        /// Initialize calls this, so a new session never sends cookies left over from an earlier
        /// one.
        /// </summary>
        public void CleanCookies()
        {
            _restService.ClearCookies();
        }

        /// <summary>
        /// The parameter must not be null, and neither may its SsoUrl, because both are
        /// dereferenced here. TrimEnd removes every trailing slash, so "a/b//" becomes "a/b". Every
        /// endpoint path used below starts with "/", so the host must not end with one.
        /// </summary>
        public void Initialize(AuthcParameter parameter)
        {
            Host = parameter.SsoUrl;
            if (Host.EndsWith("/"))
            {
                Host = Host.TrimEnd('/');
            }
            Parameter = parameter;
            CleanCookies();
        }

        /// <summary>
        /// Every request method calls this first. It throws InvalidOperationException if Initialize
        /// has not run. Otherwise it cancels and disposes the previous source and makes a new one,
        /// so starting any request cancels the token of any request still in flight.
        /// </summary>
        private void CheckInit()
        {
            if (Parameter == null)
            {
                throw new InvalidOperationException("Authentication service has to Initialize first");
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Posts the credentials as the request body, with the initialised login name as the only
        /// query value.
        /// </summary>
        public async Task<DNARestResponse<ResultVerifyResult>> VerifyAsync(List<Credential> credentials)
        {
            CheckInit();
            var queries = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("userName", Parameter.LoginName)
            };

            var result = await _restService.Post<ResultVerifyResult>(Host, "/authc/verify", queries, credentials, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return result;
        }

        /// <summary>
        /// Clears the token cache before the new logon starts, so assignment lookups cannot reach
        /// tokens from a previous procedure. emergency.ToString() sends "True" or "False".
        /// </summary>
        public async Task<DNARestResponse<ResultVerifyResult>> StartLogonAsync(bool emergency = false)
        {
            CheckInit();
            _tokenCache.Clear();
            _loggerService.Info(3, LogTag, $"Calling StartLogonAsync: {Parameter.Sid},{Parameter.ApplicationName},{Parameter.DnaRegistrationId},{Parameter.DomainId}");
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("dnaRegistrationId", Parameter.DnaRegistrationId),
                new KeyValuePair<string, string>("emergency", emergency.ToString()),
                new KeyValuePair<string, string>("appName", Parameter.ApplicationName),
                new KeyValuePair<string, string>("client", "dna"),
                new KeyValuePair<string, string>("sid", Parameter.Sid),
                new KeyValuePair<string, string>("passBack", Parameter.PassBack),
            };

            DNARestResponse<ResultVerifyResult> reponse = await _restService.Get<ResultVerifyResult>(Host, "/authc/startLogon",
                query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        /// <summary>
        /// Unlike the other requests, this one passes null as the session id, and the appName
        /// argument here does not have to match Parameter.ApplicationName.
        /// </summary>
        public async Task<DNARestResponse<ResultBoolean>> HasIceLogonStepsAsync(string appName)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("appName", appName),
            };
            return await _restService.Get<ResultBoolean>(Host, "/authc/hasIceLogonSteps", query, null, _cancellationTokenSource.Token,null);
        }

        public async Task<DNARestResponse<ResultVerifyResult>> UserLogonProcedureAsync(string loginName, string domainId, bool emergency = false)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("emergency", emergency.ToString()),
                new KeyValuePair<string, string>("username", loginName),
                new KeyValuePair<string, string>("domainId", domainId),
            };
            var reponse = await _restService.Get<ResultVerifyResult>(Host, "/authc/userLogonProcedure", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        /// <summary>
        /// CheckInit sits outside the try, so its InvalidOperationException still reaches the
        /// caller. Any exception raised during the request is logged and turned into a null return,
        /// which callers have to check for. Filters that are null or empty are left out of the
        /// query entirely.
        /// </summary>
        public async Task<DNARestResponse<ResultListTokenAssignment>> GetTokenAssignmentListAsync(string authMethod, string software = null, string authFunction = null)
        {
            CheckInit();
            try
            {
                var query = new List<KeyValuePair<string, string>>();
                if (!String.IsNullOrEmpty(authMethod))
                {
                    query.Add(new KeyValuePair<string, string>("authMethod", authMethod));
                }
                if (!String.IsNullOrEmpty(software))
                {
                    query.Add(new KeyValuePair<string, string>("software", software));
                }


                if (!string.IsNullOrEmpty(authFunction))
                {
                    query.Add(new KeyValuePair<string, string>("authFunction", authFunction));
                }
                var response = await _restService.Get<ResultListTokenAssignment>(Host, "/authc/tokenAssignmentList", query, null, _cancellationTokenSource.Token, Parameter.Sid);
                // The results are merged into the cache rather than replacing it, so assignments
                // from earlier calls stay available to GetTokenAssignmentFromCache.
                if (response.Data?.Result != null)
                {
                    foreach (var item in response.Data.Result)
                    {

                        // The first entry for a token id wins. For example, if tokens T1 and T2
                        // are cached and a later call returns T1 under a different assignment id,
                        // that entry is skipped, and looking up that assignment id then finds
                        // nothing.
                        if (!_tokenCache.Any(i => i.Token.Id == item.Token.Id))
                        {
                            _tokenCache.Add(item);
                        }
                    }

                }
                return response;
            }
            catch (Exception ex)
            {
                _loggerService.Error(LogTag, ex);
                return null;
            }
        }

        /// <summary>
        /// With no assignment id it returns the first cached entry whose Token.Id matches;
        /// otherwise it matches on the assignment id alone and ignores tokenId. It returns null
        /// when nothing matches and makes no request.
        /// </summary>
        public TokenAssignment GetTokenAssignmentFromCache(string tokenId, string tokenAssignmentId = null)
        {
            if (string.IsNullOrEmpty(tokenAssignmentId))
            {
                return _tokenCache.FirstOrDefault(i => i.Token.Id == tokenId);
            }
            else
            {
                return _tokenCache.FirstOrDefault(i => i.TokenAssignmentId == tokenAssignmentId);
            }
        }

        /// <summary>
        /// GetChallengeAsync, GetSitestampAsync and GetQandAAsync are plain GETs under the session
        /// id, and their results are not kept. The last two send no query values.
        /// </summary>
        public async Task<DNARestResponse<ResultChallenge>> GetChallengeAsync(string tokenAssignmentId)
        {
            CheckInit(); 
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenAssignmentId", tokenAssignmentId),
            };
            var reponse = await _restService.Get<ResultChallenge>(Host, "/authc/challengeCode",
                query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        public async Task<DNARestResponse<Result>> GetSitestampAsync()
        {
            CheckInit();
            var reponse = await _restService.Get<Result>(Host, "/authc/getSiteStamps",
                null, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        public async Task<DNARestResponse<ResultListQuestion>> GetQandAAsync()
        {
            CheckInit();
            var reponse = await _restService.Get<ResultListQuestion>(Host, "/authc/challengeQuestions",
                null, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        /// <summary>
        /// Folds the channel-list response into a yes/no answer. A non-200 code and its message are
        /// passed through. A 200 with no result list becomes code 500 with the server's error text.
        /// Otherwise Data is true when at least one channel is kept.
        /// </summary>
        public async Task<DNARestResponse<bool>> HasAvailableChannelForODAsync()
        {
            CheckInit();
         
            var query = new List<KeyValuePair<string, string>>()
            {
                             
                new KeyValuePair<string, string>("callTokenAssignments", bool.TrueString),
            };
            var response = await _restService.Get<ResultListAvailableMsgChannel>(Host, "/authc/getODPAvailableChannels", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            var result = new DNARestResponse<bool>();
            if (response.Code != 200)
            {
                result.Code = response.Code;
                result.Data = false;
                result.ErrorMessage = response.ErrorMessage;
                return result;
            }

            // Result codes and messages here are set on a new response object, because the rest
            // service's result type differs from the bool result this method returns.
            if (response.Data?.Result == null)
            {                
                result.Code = 500;
                result.Data = false;
                result.ErrorMessage =  TextProvider.GetServerErrorMessage(response.Data.Error, response.Data.Message);
                return result;
            }

            var availableMsgChannels = new List<AvailableMsgChannel>();
            foreach (var item in response.Data.Result)
            {
                // A channel is dropped only when every one of its assignments is disabled on
                // either its token status or its assignment status. For example, assignments
                // [TokenStatus DISABLED] and [both ACTIVE] keep the channel. All returns true on
                // an empty list, so a channel with no assignments is dropped.
                if (!item.TokenAssignmentList.All(i => i.TokenStatus == "DISABLED" || i.TokenAssignmentStatus == "DISABLED"))
                {
                    availableMsgChannels.Add(item);
                }
            }
            // The property is replaced only on this success path. The early returns above leave
            // the previous list in place.
            this.AvailableMsgChannels = availableMsgChannels;
            result.Code = 200;
            result.Data = AvailableMsgChannels?.Count > 0;
            return result;
        }

        /// <summary>
        /// Returns the raw channel list for one token assignment and action. Unlike
        /// HasAvailableChannelForODAsync, it neither filters the list nor updates
        /// AvailableMsgChannels.
        /// </summary>
        public async Task<DNARestResponse<ResultListAvailableMsgChannel>> GetAvailableChannelForTokenAsync(string action, string tokenAssingmentId)
        {
            CheckInit();
         
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", action),
                new KeyValuePair<string, string>("tokenAssignmentId", tokenAssingmentId),
            };
            var response = await _restService.Get<ResultListAvailableMsgChannel>(Host, "/authc/getAvailableChannels", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return response;
        }

        /// <summary>
        /// The first entry with a matching channel decides the result, and later entries for the
        /// same channel are never checked. If no entry matches, the result is false.
        /// </summary>
        private bool IsChannelAvailable(MessageChannelEnum e)
        {
            if (AvailableMsgChannels == null || AvailableMsgChannels.Count == 0)
            {
                return false;
            }

            foreach (var item in AvailableMsgChannels)
            {
                if (item.MessageChannel.Equals(e))
                {
                    // When TokenAssignmentList is null, the lifted comparison null > 0 evaluates
                    // to false, so the result is false and no exception is thrown.
                    return item.TokenAssignmentList?.Count > 0;
                }
            }
            return false;
        }


        /// <summary>
        /// Sent as a GET, so every value, including the password argument, goes into the query
        /// pairs rather than a body.
        /// </summary>
        public async Task<DNARestResponse<Result>> SendOTPAsync(string recipient, string tokenAssigntmentId, string method, string password, string channel)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("messageChannel", channel),
                new KeyValuePair<string, string>("tokenAssignmentId", tokenAssigntmentId),
                new KeyValuePair<string, string>("method", method),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("recipient", recipient),
            };
            var reponse = await _restService.Get<Result>(Host, "/authc/sendOTP", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        public async Task<DNARestResponse<ResultPolicy>> GetPolicyAsync(string policyType)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("policyType", policyType),
            };
            var reponse = await _restService.Get<ResultPolicy>(Host, "/authc/policy", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        /// <summary>
        /// T only shapes how the response's token details are deserialised, and the request itself
        /// is the same for every T.
        /// </summary>
        public async Task<DNARestResponse<CheckTokenResult<T>>> CheckTokenAsync<T>(string tokenId)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenId", tokenId),
            };
            var reponse = await _restService.Get<CheckTokenResult<T>>(Host, "/authc/checkToken", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }

        /// <summary>
        /// Sends all four values as query pairs and posts no body.
        /// </summary>
        public async Task<DNARestResponse<ResultVerifyResult>> ChangeEventAsync(string oldValue, string newValue, string eventFlag, string tokenId)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("oldValue", oldValue),
                new KeyValuePair<string, string>("newValue", newValue),
                new KeyValuePair<string, string>("tokenId", tokenId),
                new KeyValuePair<string, string>("eventFlag", eventFlag),
            };

            var result = await _restService.Post<ResultVerifyResult>(Host, "/authc/changeEvents", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return result;
        }

        /// <summary>
        /// SetPinAsync and VerifyAuthorizationCodeAsync are the only posts here that pass
        /// serverSessionRequest as true; every other post passes false.
        /// </summary>
        public async Task<DNARestResponse<ResultVerifyResult>> SetPinAsync(string pin, string tokenId)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("pin", pin),
                new KeyValuePair<string, string>("tokenId", tokenId),
            };

            var result = await _restService.Post<ResultVerifyResult>(Host, "/authc/setPin", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: true);
            return result;
        }

        public async Task<DNARestResponse<ResultVerifyResult>> VerifyAuthorizationCodeAsync(string authCode, string tokenId)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("authzCode", authCode),
                new KeyValuePair<string, string>("tokenId", tokenId),
            };
            var result = await _restService.Post<ResultVerifyResult>(Host, "/authc/verifyAuthorizationCode", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: true);
            return result;
        }

        /// <summary>
        /// SendActivationCodeAsync targets a token assignment id, while SendAuthorisationCodeAsync
        /// below targets a token id. Both post with query values only.
        /// </summary>
        public async Task<DNARestResponse<Result>> SendActivationCodeAsync(string recipient, string tokenAssigntmentId, string channel)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenAssignmentId", tokenAssigntmentId),
                new KeyValuePair<string, string>("messageChannel", channel),
                new KeyValuePair<string, string>("recipient", recipient),
            };
            var reponse = await _restService.Post<Result>(Host, "/authc/sendActivationCode", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return reponse;
        }

        public async Task<DNARestResponse<Result>> SendAuthorisationCodeAsync(string recipient, string channel, string tokenId)
        {
           
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenId", tokenId),
                new KeyValuePair<string, string>("messageChannel", channel),
                new KeyValuePair<string, string>("recipient", recipient),
            };
            var reponse = await _restService.Post<Result>(Host, "/authc/sendAuthorizationCode", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return reponse;
        }

        /// <summary>
        /// Posts the code received through SendActivationCodeAsync together with the assignment id,
        /// with no body.
        /// </summary>
        public async Task<DNARestResponse<Result>> ActivateTokenAssignment(string tokenAssigntmentId, string code)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenAssignmentId", tokenAssigntmentId),
                new KeyValuePair<string, string>("code", code),
            };
            var reponse = await _restService.Post<Result>(Host, "/authc/activateTokenAssignment", query, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return reponse;
        }

        /// <summary>
        /// Has the same shape as VerifyAsync, with the login name in the query and the credentials
        /// as the body, but posts to the simple-verify endpoint.
        /// </summary>
        public async Task<DNARestResponse<ResultVerifyResult>> SimpleVerify(List<Credential> credentials)
        {
            CheckInit();
            var queries = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("userName", Parameter.LoginName)
            };

            var result = await _restService.Post<ResultVerifyResult>(Host, "/authc/simple-verify", queries, credentials, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return result;
        }

        /// <summary>
        /// Posts a single credential as the body, with the token id in the query.
        /// </summary>
        public async Task<DNARestResponse<CheckTokenResult<T>>> TrainToken<T>(string tokenId, Credential credentials)
        {
            CheckInit();
            var queries = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenId", tokenId)
            };
            var result = await _restService.Post<CheckTokenResult<T>>(Host, "/authc/trainToken", queries, credentials, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return result;
        }

        /// <summary>
        /// Posts the token id to the resetToken endpoint with no body.
        /// </summary>
        public async Task<DNARestResponse<CheckTokenResult<T>>> RestToken<T>(string tokenId)
        {
            CheckInit();
            var queries = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenId", tokenId)
            };
            var result = await _restService.Post<CheckTokenResult<T>>(Host, "/authc/resetToken", queries, null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return result;
        }

        /// <summary>
        /// Sends the manufacturer code, product code and method as a DasProduct JSON body rather
        /// than as query values. PreAuthenticate below does the same for the authentication
        /// endpoint.
        /// </summary>
        public async Task<DNARestResponse<ResultU2F>> PreRegisterDevice(string manufactureCode, string productCode, string method)
        {
            CheckInit();
            var body = new DasProduct()
            {
                ManufacturerCode = manufactureCode,
                ProductCode = productCode,
                Method = method
            };
            var response = await _restService.Post<ResultU2F>(Host, "/authc/preRegisterFidoDevice", null, body, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return response;
        }

        /// <summary>
        /// The token object is posted as the body, while the manufacturer and product codes go in
        /// the query.
        /// </summary>
        public async Task<DNARestResponse<ResultTokenAssignment>> RegisterDevice(object token, string manufactureCode, string productCode)
        {
            CheckInit();
            var queries = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("manufacturerCode", manufactureCode),
                new KeyValuePair<string, string>("productCode", productCode)
            };
            var response = await _restService.Post<ResultTokenAssignment>(Host, "/authc/registerDevice", queries, token, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return response;
        }

        public async Task<DNARestResponse<ResultTokenAssignment>> UpdateDevice(RegistrationDevice device)
        {
            CheckInit();
            var response = await _restService.Post<ResultTokenAssignment>(Host, "/authc/updateDevice", null, device, null, _cancellationTokenSource.Token, Parameter.Sid,serverSessionRequest: false);
            return response;
        }

        /// <summary>
        /// Branch order matters. If any application is returned, the first one wins with code 200,
        /// whatever the upstream code was. Otherwise a non-200 code is passed through. Otherwise a
        /// 200 with no applications becomes code 500 with the server's message. For example, a 200
        /// listing apps A and B yields A.
        /// </summary>
        public async Task<DNARestResponse<ApplicationInfo>> GetApplicationByName(string name)
        {
            CheckInit();
            var reponse = new DNARestResponse<ApplicationInfo>();
            var list = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("appName", name)
            };
            var result = await _restService.Get<ApplicationInfoApiResult>(Host, "/authc/getApplications", list, null, _cancellationTokenSource.Token, Parameter.Sid);
            if (result.Data?.Result?.Applications?.Count() > 0)
            {
                reponse.Code = 200;
                reponse.Data = result.Data.Result.Applications.First();
                return reponse;
            }
            else if(result.Code!=200)
            {
                reponse.Code = result.Code;
                reponse.ErrorMessage = result.ErrorMessage;
                return reponse;
            }
            else
            {
                reponse.Code=500;
                reponse.ErrorMessage = TextProvider.GetServerErrorMessage(result.Data.Error, result.Data.Message);
               return reponse;
            }
        }

        public async Task<DNARestResponse<ResultU2F>> PreAuthenticate(string manufactureCode, string productCode, string method)
        {
            CheckInit();
            var body = new DasProduct()
            {
                ManufacturerCode = manufactureCode,
                ProductCode = productCode,
                Method=method
            };
            var response = await _restService.Post<ResultU2F>(Host, "/authc/preAuthenticateFido", null, body, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return response;
        }

        /// <summary>
        /// Posts with no query values and no body, and returns the server's simple result.
        /// </summary>
        public async Task<DNARestResponse<SimpleResult>> CancelLogon()
        {
            CheckInit();
            if (Parameter == null)
            {
                return null;
            }
            var response = await _restService.Post<SimpleResult>(Host, "/authc/cancelLogon",null,null, null, _cancellationTokenSource.Token, Parameter.Sid, serverSessionRequest: false);
            return response;
        }

        /// <summary>
        /// Unlike CancelLogon, this is sent as a GET with no query values.
        /// </summary>
        public async Task<DNARestResponse<Result>> ResetLogon()
        {
            CheckInit();
            if (Parameter == null)
            {
                return null;
            }
            var response = await _restService.Get<Result>(Host, "/authc/resetLogon", null, null, _cancellationTokenSource.Token, Parameter.Sid);
            return response;
        }

        /// <summary>
        /// Asks for the policy tied to one token id, where GetPolicyAsync asks by policy type.
        /// </summary>
        public async Task<DNARestResponse<ResultPolicy>> GetPolicyByTokenAsync(string tokenId)
        {
            CheckInit();
            var query = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("tokenId", tokenId),
            };

            var reponse = await _restService.Get<ResultPolicy>(Host, "/authc/getPolicyByToken", query, null, _cancellationTokenSource.Token, Parameter.Sid);
            return reponse;
        }
    }
}
