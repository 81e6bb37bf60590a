/*
 * Defines a WCF duplex service contract for authentication operations such as device prints,
 * challenge registration and authentication, fingerprint scans and FIDO2 device handling. Every
 * operation takes an auth code as its first argument and returns a ServiceResult. The service can
 * push text back to the connected client through the callback contract.
 */
using Ralmefen.DNA.Common.Fido2;
using System.ServiceModel;

namespace DNA.WPF.Common
{
	/// <summary>
	/// CallbackContract ties IDNAServiceDuplexCallback to this contract, so clients must open a
	/// duplex channel and supply a callback instance.
	/// </summary>
	[ServiceContract(Namespace = "http://Microsoft.ServiceModel.Samples", CallbackContract = typeof(IDNAServiceDuplexCallback))]
	public interface IDNAAuthServiceContract
	{
		[OperationContract()]
		ServiceResult ReverseString(string authCode, string value);

		[OperationContract()]
		ServiceResult GetDevicePrint(string authCode, string hostname, string sessionId, int mode, int inclueDeviceInfo);

		[OperationContract()]
		ServiceResult AuthenticateListWithChallenge(string authCode, string requests, int timeOut);

		[OperationContract()]
		ServiceResult RegisterWithChallenge(string authCode, string challengeObjectString, string appId, int timeOut);

		[OperationContract()]
		ServiceResult CancelOperation(string authCode);

		[OperationContract()]
		ServiceResult ScanFingerprint(string authCode);

		[OperationContract()]
		ServiceResult CancelScanFingerprint(string authCode);

		[OperationContract()]
		ServiceResult Fido2Register(string authCode, RegistrationData regData, string selectedPath, string pin, int timeOut);

		[OperationContract()]
		ServiceResult Fido2Authenticate(string authCode, AuthenticationData authData, string pin, int timeOut, bool noUv);

		[OperationContract()]
		ServiceResult Fido2SetPIN(string authCode, string selectedPath, string pin);

		[OperationContract()]
		ServiceResult Fido2ResetDevice(string authCode, string selectedPath, string pin);

		[OperationContract()]
		ServiceResult Fido2GetDeviceList(string authCode);


	}

	public interface IDNAServiceDuplexCallback
	{
		/// <summary>
		/// One-way, so the service sends the message and does not wait for the client to process
		/// it.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void DisplayMessage(string message);
	}
}
