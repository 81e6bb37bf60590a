/*
 * Drives FIDO2 authenticators through Fido2Net in five ways: it lists attached keys with their PIN
 * and user-verification capabilities, sets a PIN, resets a key and then sets a PIN, creates a
 * credential, and gets an assertion. Each operation opens a device by path and works on it inside
 * using blocks so native handles are released. Caught CTAP and FIDO exceptions become result
 * objects holding a numeric ErrorCode and a "ctap_"-prefixed message. Registration builds the
 * WebAuthn attestation object itself in CBOR. Assertion tries the attached devices in turn and
 * reports per-cause failure counts only when none succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Fido2Net;
using PeterO.Cbor;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using Newtonsoft.Json;
using FidoDevice = Fido2Net.FidoDevice;

namespace DNAService
{
	/// <summary>
	/// Single process-wide instance reached through GetService; it holds no per-call fields, so
	/// calls share no state apart from the static Fido2Settings.Flags that registration and
	/// assertion set.
	/// </summary>
	public class Fido2Service
	{
		private static volatile object InstanceLock = new object();
		private static Fido2Service _service;

		private Fido2Service()
		{
		}

		/// <summary>
		/// Double-checked creation: the unlocked check skips the lock once the instance exists, and
		/// the second check inside the lock stops two threads that both saw null from each building
		/// an instance.
		/// </summary>
		public static Fido2Service GetService()
		{
			if (_service != null)
			{
				return _service;
			}

			lock (InstanceLock)
			{
				if (_service != null)
				{
					return _service;
				}

				_service = new Fido2Service();
				return _service;
			}
		}

		/// <summary>
		/// Passes null as the old PIN, asking the device to set a PIN rather than change one; on
		/// success the result keeps its default ErrorCode and message.
		/// </summary>
		public SetPinServiceResult SetPin(string path, string pin)
		{
			SetPinServiceResult result = new SetPinServiceResult();
			try
			{
				using (FidoCredential credential = new FidoCredential())
				{
					using (FidoDevice device = new FidoDevice())
					{
						device.Open(path);
						device.SetPin(null, pin);
					}
				}
			}
			catch (CtapException cx)
			{
				Debug.WriteLine($"SetPin CTAP Error: {cx.Message}");
				// NotAllowed and OperationDenied are both reported as the single
				// Fido2Constants.NotAllowed code, while every other CTAP status is passed on as
				// its own numeric value.
				if (cx.Code == CtapStatus.NotAllowed || cx.Code == CtapStatus.OperationDenied)
				{
					result.ErrorCode = Fido2Constants.NotAllowed;
					result.ErrorMessage = $"{GetCtapError(cx.Code)}";
					return result;
				}

				result.ErrorCode = (int)cx.Code;
				result.ErrorMessage = $"{GetCtapError(cx.Code)}";
				return result;
			}
			catch (FidoException fex)
			{
				Debug.WriteLine($"SetPin FIDO Error: {fex.Message}");
				result.ErrorCode = (int)fex.Code;
				result.ErrorMessage = $"{GetFido2Error(fex.Code)}";
				return result;
			}
			catch (Exception ex)
			{
				Debug.WriteLine($"SetPin System Error: {ex.Message}");
				result.ErrorCode = Fido2Constants.UnknownError;
				result.ErrorMessage = $"{ex.Message}";
				return result;
			}

			return result;
		}

		/// <summary>
		/// Reset comes before SetPin because the reset clears the authenticator, PIN included, so
		/// the following SetPin with a null old PIN sets a new one.
		/// </summary>
		public SetPinServiceResult ResetAndSetPin(string path, string pin)
		{
			SetPinServiceResult result = new SetPinServiceResult();
			try
			{
				using (FidoCredential credential = new FidoCredential())
				{
					using (FidoDevice device = new FidoDevice())
					{
						device.Open(path);
						device.Reset();
						device.SetPin(null, pin);
					}
				}
			}
			catch (CtapException cx)
			{
				Debug.WriteLine($"SetPin CTAP Error: {cx.Message}");
				if (cx.Code == CtapStatus.NotAllowed || cx.Code == CtapStatus.OperationDenied)
				{
					result.ErrorCode = Fido2Constants.NotAllowed;
					result.ErrorMessage = $"{GetCtapError(cx.Code)}";
					return result;
				}

				result.ErrorCode = (int)cx.Code;
				result.ErrorMessage = $"{GetCtapError(cx.Code)}";
				return result;
			}
			catch (FidoException fex)
			{
				Debug.WriteLine($"SetPin FIDO Error: {fex.Message}");
				result.ErrorCode = (int)fex.Code;
				result.ErrorMessage = $"{GetFido2Error(fex.Code)}";
				return result;
			}
			catch (Exception ex)
			{
				Debug.WriteLine($"SetPin System Error: {ex.Message}");
				result.ErrorCode = Fido2Constants.UnknownError;
				result.ErrorMessage = $"{ex.Message}";
				return result;
			}

			return result;
		}

		public DeviceListServiceResult GetDeviceList()
		{
			List<FidoDeviceInfo> deviceList = new FidoDeviceInfoList(10).Where(i => i.Path != "windows://hello").ToList();
			if (deviceList.Count > 0)
			{
				List<Ralmefen.DNA.Common.Fido2.FidoDevice> result = new List<Ralmefen.DNA.Common.Fido2.FidoDevice>();

				foreach (FidoDeviceInfo d in deviceList)
				{
					using (FidoDevice device = new FidoDevice())
					{
						try
						{
							// A device that cannot be opened is skipped with only a debug line.
							device.Open(d.Path);
						}
						catch (Exception ex)
						{
							Debug.WriteLine($"Get Device error {ex.Message}");
							continue;
						}
						try
						{
							// Only FIDO2-capable devices are reported; name strings come from the
							// enumeration info, while the PIN and UV flags are queried from the
							// opened device.
							if (device.IsFido2)
							{
								result.Add(new Ralmefen.DNA.Common.Fido2.FidoDevice
								{
									Manufacturer = d.Manufacturer,
									ProductString = d.ProductString,
									Path = d.Path,
									HasUV = device.HasUV(),
									SupportPIN = device.DoesSupportPIN(),
									HasPIN = device.HasPIN(),
									SupportUV = device.DoesSupportUV()
								});
							}
						}
						catch (Exception ex)
						{
							Debug.WriteLine($"Get Device error {ex.Message}");
							// The continue still runs the finally block, so a device whose
							// capability query throws is closed before it is dropped.
							continue;
						}
						finally
						{
							device.Close();
						}
					}
				}

				return new DeviceListServiceResult
				{
					DeviceList = result
				};
			}

			// The caller always receives a non-null list, empty when nothing is attached.
			return new DeviceListServiceResult
			{
				DeviceList = new List<Ralmefen.DNA.Common.Fido2.FidoDevice>()
			};
		}

		/// <summary>
		/// Creates a credential on the device at selectedPath and returns its id plus a base64url
		/// attestation object and client data JSON; the timeout is in seconds and is applied to the
		/// device before MakeCredential.
		/// </summary>
		public DeviceRegisterServiceResult RegisterDevice(RegistrationData regData, string selectedPath, string pin, int timeout)
		{
			Fido2Settings.Flags = FidoFlags.ReportNoUserId;
			FidoExtensions exts = 0;
			// Returns before any device is opened, with only ErrorCode set.
			if (string.IsNullOrEmpty(selectedPath))
			{
				return new DeviceRegisterServiceResult
				{
					ErrorCode = Fido2Constants.PathCannotBeEmpty // Not selected a device to register
				};
			}
			
			// The client data is serialized once here; the same text is handed to the credential
			// and, re-serialized from the unchanged object, returned as ClientDataJSON, so the two
			// match.
			var clientDataObject = new ClientData();
			clientDataObject.Challenge = regData.Challenge;
			clientDataObject.Origin = $"https://{regData.Origin}";
			clientDataObject.Type = "webauthn.create";
			string clientObjString = JsonConvert.SerializeObject(clientDataObject);
			
			try
			{
				using (FidoCredential credential = new FidoCredential())
				{
					FidoCose cose;
					using (FidoDevice device = new FidoDevice())
					{
						device.Open(selectedPath);
						var cborInf = device.GetCborInfo();
						// Uses the first algorithm the authenticator lists in its info; the same
						// value is later written as "alg" in the attestation statement.
						cose = cborInf.Algos[0];
						credential.SetType(cose);
						credential.SetClientData(Encoding.UTF8.GetBytes(clientObjString));
						credential.Rp = new FidoCredentialRp
						{
							Id = regData.Rp.Id,
							Name = regData.Rp.Name
						};
						credential.SetUser(new FidoCredentialUser
						{
							Id = Encoding.UTF8.GetBytes(regData.User.Id),
							DisplayName = regData.User.DisplayName,
							Name = regData.User.Name
						});
						credential.SetExtensions(exts);

						device.SetTimeout(TimeSpan.FromSeconds(timeout));

						// Without a PIN, user verification is requested only when the device
						// reports HasUV; with a PIN it is always requested and the PIN is sent
						// with MakeCredential.
						if (string.IsNullOrEmpty(pin))
						{
							if (device.HasUV())
							{
								credential.SetUserVerificationRequried(true);
							}
							device.MakeCredential(credential, null);
						}
						else
						{
							credential.SetUserVerificationRequried(true); //make sure always ask pin base on GA
							device.MakeCredential(credential, pin);
						}

						// Closing here is safe because the results are read from the credential
						// object, which lives in the outer using block.
						device.Close();
					}

					// The authenticator data is decoded back into a CBOR object so it is embedded
					// as an item of the map rather than as raw bytes.
					var authData = CBORObject.DecodeFromBytes(credential.AuthData.ToArray());
					var att = CBORObject.NewOrderedMap()
							.Add("alg", (int)cose)
							.Add("sig", credential.Signature.ToArray())
							.Add("x5c", CBORObject.NewArray()
								.Add(credential.X5C.ToArray()));
					var aCmd = CBORObject.NewOrderedMap()
								.Add("fmt", credential.Format)
								.Add("attStmt", att)
								.Add("authData", authData);
					// CTAP2 canonical encoding orders text keys by length, then bytewise: "fmt"
					// (3) comes before "attStmt" (7) and then "authData" (8), and inside attStmt
					// the keys go "alg", "sig", "x5c".
					var attObj = aCmd.EncodeToBytes(new CBOREncodeOptions("ctap2canonical=true"));
					return new DeviceRegisterServiceResult
					{
						CredentialId = Base64Utils.ByteArrayToBase64StringURLSafe(credential.Id.ToArray()),
						Fido2DeviceRegisterResponse = new DeviceRegisterResponse
						{
							AttestationObject = Base64Utils.ByteArrayToBase64StringURLSafe(attObj),
							ClientDataJSON = Base64Utils.ByteArrayToBase64StringURLSafe(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(clientDataObject)))
						}
					};
				}
			}
			catch (CtapException cx)
			{
				Debug.WriteLine($"CTAP Error: {cx.Message}");
				// The three PIN states get their own codes and carry the device path so the caller
				// can retry the same device.
				if (cx.Code == CtapStatus.PinInvalid)
				{
					return new DeviceRegisterServiceResult
					{
						ErrorCode = Fido2Constants.InvalidPin,
						SelectedDevicePath = selectedPath
					};
				}
				else if (cx.Code == CtapStatus.PinBlocked)
				{
					return new DeviceRegisterServiceResult
					{
						ErrorCode = Fido2Constants.PINBlocked,
						SelectedDevicePath = selectedPath
					};
				}
				else if (cx.Code == CtapStatus.PinRequired)
				{
					return new DeviceRegisterServiceResult
					{
						ErrorCode = Fido2Constants.PINRequired,
						SelectedDevicePath = selectedPath
					};
				}
				else
				{
					// Any other CTAP status becomes the generic CtapError, with its name in the
					// message, for example "ctap_PinAuthBlocked".
					return new DeviceRegisterServiceResult
					{
						ErrorCode = Fido2Constants.CtapError,
						SelectedDevicePath = selectedPath,
						ErrorMessage = $"{GetCtapError(cx.Code)}"
					};
				}
			}
			catch (FidoException fex)
			{
				Debug.WriteLine($"FIDO Error: {fex.Message}");
				return new DeviceRegisterServiceResult
				{
					ErrorCode = Fido2Constants.Fido2Error,
					SelectedDevicePath = selectedPath,
					ErrorMessage = $"{GetFido2Error(fex.Code)}"
				};
			}
			catch (Exception ex)
			{
				Debug.WriteLine($"System Error: {ex.Message}");
				return new DeviceRegisterServiceResult
				{
					ErrorCode = Fido2Constants.UnknownError,
					SelectedDevicePath = selectedPath,
					ErrorMessage = $"{ex.Message}"
				};
			}
		}

		/// <summary>
		/// Tries each attached FIDO2 device with the same client data and allow list and returns
		/// the first assertion that succeeds; noUv only matters when no PIN is given and the device
		/// has UV.
		/// </summary>
		public DeviceAssertionServiceResult AssertDevice(AuthenticationData authData, string pin, int timeout, bool noUv)
		{
			Fido2Settings.Flags = FidoFlags.ReportNoUserId; //always using no user option
			var clientDataObject = new ClientData();
			
			clientDataObject.Challenge = authData.PublicKeyCredentialRequestOptions.Challenge;
			clientDataObject.Origin = $"https://{authData.Origin}";
			clientDataObject.Type = "webauthn.get";
			string clientObjString = JsonConvert.SerializeObject(clientDataObject);

			// The same enumeration and Windows Hello filter as GetDeviceList; with nothing
			// attached it returns NoDevices at once.
			List<FidoDeviceInfo> deviceList = new FidoDeviceInfoList(10).Where(i => i.Path != "windows://hello").ToList();
			if (deviceList.Count == 0)
			{
				return new DeviceAssertionServiceResult
				{
					ErrorCode = Fido2Constants.NoDevices
				};
			}
			// deviceInfoCount counts every device that opened, including non-FIDO2 ones that are
			// then skipped.
			Int32 deviceInfoCount = 0;
			Int32 keyUnmatchedCount = 0;
			Int32 uvInvalidCount = 0;
			Int32 uvBlockCount = 0;
			Int32 uvRequiredCount = 0;
			string assertResultInfo;
			foreach (var item in deviceList)
			{
				// A fresh assertion object is made per device because client data, RP id and
				// allowed credentials are added to it on each pass.
				using (FidoAssertion assertion = new FidoAssertion())
				{
					using (FidoDevice device = new FidoDevice())
					{
						try
						{
							device.Open(item.Path);
						}
						catch (Exception ex)
						{
							Debug.WriteLine($"Open Device error {ex.Message}");
							continue;
						}

						try
						{
							deviceInfoCount++;
							if (!device.IsFido2)
							{
								continue;
							}
							assertion.SetClientData(Encoding.UTF8.GetBytes(clientObjString));

							assertion.Rp = authData.PublicKeyCredentialRequestOptions.RpId;

							foreach (var cred in authData.PublicKeyCredentialRequestOptions.AllowCredentials)
							{
								// Credential ids arrive base64url-encoded and are decoded to raw
								// bytes before being allowed.
								assertion.AllowCredential(Base64Utils.Base64StringToByteArrayURLSafe(cred.Id));
							}

							device.SetTimeout(TimeSpan.FromSeconds(timeout));

							// Without a PIN, UV is required only when the device has UV and noUv
							// is false; with a PIN, GetAssert gets the PIN and no UV flag is set
							// here.
							if (string.IsNullOrEmpty(pin))
							{

								if (device.HasUV())
								{
									assertion.SetUserVerificationRequired(!noUv);
								}

								device.GetAssert(assertion, null);
							}
							else
							{
								device.GetAssert(assertion, pin);
							}

							// Only the first assertion statement returned by the device is used.
							var fidoAssertStm = assertion[0];
							var assertResultRaw = fidoAssertStm.AuthData;
							// The authenticator data bytes are decoded as CBOR and rendered as
							// JSON; Trim then strips the quotes JSON puts around a string value.
							assertResultInfo = CBORObject.DecodeFromBytes(assertResultRaw.ToArray()).ToJSONString();

							// The first success returns at once, so later devices in the list are
							// never tried.
							return new DeviceAssertionServiceResult
							{
								CredentialId = Base64Utils.ByteArrayToBase64StringURLSafe(fidoAssertStm.Id.ToArray()),
								Fido2DeviceAssertionResponse = new DeviceAssertionResponse
								{
									AuthenticatorData = assertResultInfo.Trim('"'),
									Signature = Base64Utils.ByteArrayToBase64StringURLSafe(fidoAssertStm.Signature.ToArray()),
									ClientDataJSON = Base64Utils.ByteArrayToBase64StringURLSafe(Encoding.UTF8.GetBytes(clientObjString))
								}
							};
						}
						catch (CtapException cx)
						{
							Debug.WriteLine($"CTAP Error: {cx.Message}");
							// Failures are counted by cause. For example, with two keys where one
							// answers NoCredentials and the other PinInvalid, the final result has
							// TotalDeviceCount 2, NewKeyCount 1 and UVInvalidCount 1.
							if (cx.Code == CtapStatus.InvalidCredential || cx.Code == CtapStatus.NoCredentials)
							{
								keyUnmatchedCount++;
							}
							else if (cx.Code == CtapStatus.PinInvalid || cx.Code == CtapStatus.UvInvalid)
							{
								uvInvalidCount++;
							}
							else if (cx.Code == CtapStatus.PinAuthBlocked 
									|| cx.Code == CtapStatus.UvBlocked 
									|| cx.Code == CtapStatus.PinBlocked)
							{
								uvBlockCount++;
							}
							else if (cx.Code == CtapStatus.PinRequired)
							{
								uvRequiredCount++;
							}
							continue;
						}
						catch (FidoException)
						{
							continue;
						}
						finally
						{
							// Runs on return and continue alike, so every opened device is closed
							// before the loop moves on or the method exits.
							device.Close();
						}
					}
				}
			}

			return new DeviceAssertionServiceResult
			{
				ErrorCode = Fido2Constants.AllDevicesFailedToAssert,
				TotalDeviceCount = deviceInfoCount,
				NewKeyCount = keyUnmatchedCount,
				UVInvalidCount = uvInvalidCount,
				UVBlockCount = uvBlockCount,
				PINRequiredCount = uvRequiredCount
			};
		}
		
		/// <summary>
		/// Builds the message from the enum name, for example CtapStatus.PinInvalid gives
		/// "ctap_PinInvalid".
		/// </summary>
		public static string GetCtapError(CtapStatus code)
		{
			return $"ctap_{code}";
		}

		/// <summary>
		/// Uses the same "ctap_" prefix as GetCtapError, applied to the FidoStatus name.
		/// </summary>
		public static string GetFido2Error(FidoStatus code)
		{
			return $"ctap_{code}";
		}
	}
}
