/*
 * Runs U2F registration and authentication against the native libu2f-host library through the
 * P/Invoke declarations in U2fApi. Each operation polls for a device every 250 ms until one is
 * discovered, the timeout in seconds passes, or CancelOperation sets the shared cancel flag. It
 * then runs the blocking native call on a task started with a fresh CancellationTokenSource.
 * Progress goes to the caller's callback as short message keys. The outcome is a FidoDeviceResult
 * that starts as Fail and ends with either the device's response string or an error text. The
 * native cleanup calls run before each early return and in the task's finally block.
 */
using Ralmefen.DNA.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DNAService
{
	/// <summary>
	/// Single instance; a new operation cancels the token source left by the previous one, and all
	/// operations share the static cancel flag.
	/// </summary>
	public class FidoU2fService
	{
		private const string LogTag = "FidoService";
		private static volatile object InstanceLock = new object();
		private static FidoU2fService _service;
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Static flag set by CancelOperation and read only inside the device-polling loops.
		/// </summary>
		private static bool _cancelRequested = false;

		private FidoU2fService()
		{
		}

		public static FidoU2fService GetService()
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

				_service = new FidoU2fService();
				return _service;
			}
		}

		/// <summary>
		/// Sets the flag so a polling loop stops at its next pass. Cancelling the token only keeps
		/// a not-yet-started task from running; once the native call is blocking, it continues
		/// until the device answers.
		/// </summary>
		public void CancelOperation()
		{
			_cancelRequested = true;

			if (_cancellationTokenSource != null)
			{
				try
				{
					_cancellationTokenSource.Cancel();
				}
				catch (TaskCanceledException)
				{
				}
			}
		}

		/// <summary>
		/// Registers a U2F key: challengeObjectString is passed through unchanged as the challenge
		/// text and appId as the origin, and the native response string becomes DeviceResult.
		/// </summary>
		public async Task<FidoDeviceResult> RegisterWithChallenge(string challengeObjectString, string appId, Int32 timeOut, Action<string> messageCallback)
		{
			var result = new FidoDeviceResult
			{
				Status = FidoResultStatus.Fail
			};

			messageCallback("waiting_for_device");

			IntPtr devicePointer = IntPtr.Zero;
			var continueSearch = true;
			// Cleared at the start so a cancel left over from an earlier call does not end this
			// one at once.
			_cancelRequested = false;

			if (_cancellationTokenSource != null)
			{
				try
				{
					_cancellationTokenSource.Cancel();
				}
				catch (TaskCanceledException)
				{
				}
			}

			_cancellationTokenSource = new CancellationTokenSource();

			// Deadline on the local clock; with timeOut 30, the first loop check after 30 seconds
			// returns "FIDO timeout".
			var expireTime = DateTime.Now.AddSeconds(timeOut);
			while (continueSearch)
			{
				if (DateTime.Now > expireTime)
				{
					continueSearch = false;
					result.ErrorMessage = "FIDO timeout";
					U2fApi.u2fh_global_done();
					return result;
				}

				if (_cancelRequested)
				{
					continueSearch = false;
					result.ErrorMessage = "Cancelled by user";
					U2fApi.u2fh_global_done();
					return result;
				}

				var rcInit = U2fApi.u2fh_devs_init(out devicePointer);
				// No key present yet: wait 250 ms and start again from device-list initialization.
				if (rcInit == U2fhRc.U2FH_NO_U2F_DEVICE)
				{
					await Task.Delay(250);
					continue;
				}

				if (rcInit != U2fhRc.U2FH_OK)
				{
					messageCallback("init_failed");
					result.ErrorMessage = rcInit.ToString();
					U2fApi.u2fh_global_done();
					return result;
				}

				// Discovery starts at device index 0.
				var rcDiscover = U2fApi.u2fh_devs_discover(devicePointer, 0);

				if (rcDiscover == U2fhRc.U2FH_NO_U2F_DEVICE)
				{
					await Task.Delay(250);
					continue;
				}

				// A key was found, so the loop ends here whether discovery succeeded or failed
				// with another code.
				continueSearch = false;
				if (rcDiscover != U2fhRc.U2FH_OK)
				{
					messageCallback("discover_failed");
					result.ErrorMessage = rcDiscover.ToString();
					U2fApi.u2fh_global_done();
					return result;
				}
			}

			messageCallback("touch_for_register");
			// The blocking register call runs on a separate task; because the token is passed to
			// StartNew, the register call does not run if the operation is cancelled before the
			// task starts.
			var registerTask = Task.Factory.StartNew(() =>
			{
				try
				{
					// User presence is requested, so the call waits for the key to be touched; on
					// OK the response pointer is read as an ANSI string.
					var rc = U2fApi.u2fh_register(devicePointer, challengeObjectString, appId, out IntPtr resPointer, U2fhCmdFlags.U2FH_REQUEST_USER_PRESENCE);

					if (rc == U2fhRc.U2FH_OK)
					{
						result.DeviceResult = Marshal.PtrToStringAnsi(resPointer);
						result.Status = FidoResultStatus.Success;
						messageCallback("registered");
					}
					else
					{
						result.ErrorMessage = rc.ToString();
					}
				}
				catch (Exception e)
				{
					result.ErrorMessage = e.Message;
				}
				finally
				{
					U2fApi.u2fh_devs_done(devicePointer);
					U2fApi.u2fh_global_done();
				}

				return result;
			}, _cancellationTokenSource.Token);

			return await registerTask;
		}

		/// <summary>
		/// Authenticates against a list of requests on the first discovered key, trying them in
		/// order and returning on the first one the key accepts.
		/// </summary>
		public async Task<FidoDeviceResult> AuthenticateListWithChallenge(IList<AuthenticateRequest> requests, Int32 timeOut, Action<string> messageCallback)
		{
			var result = new FidoDeviceResult
			{
				Status = FidoResultStatus.Fail
			};
			_cancelRequested = false;
			IntPtr devicePointer = IntPtr.Zero;
			var continueSearch = true;

			if (_cancellationTokenSource != null)
			{
				try
				{
					_cancellationTokenSource.Cancel();
				}
				catch (TaskCanceledException)
				{
				}
			}

			_cancellationTokenSource = new CancellationTokenSource();


			var expireTime = DateTime.Now.AddSeconds(timeOut);
			messageCallback("waiting_for_device");
			while (continueSearch)
			{
				if (DateTime.Now > expireTime)
				{
					continueSearch = false;
					result.ErrorMessage = "FIDO timeout";
					U2fApi.u2fh_global_done();
					return result;
				}

				if (_cancelRequested)
				{
					continueSearch = false;
					result.ErrorMessage = "Cancelled by user";
					U2fApi.u2fh_global_done();
					return result;
				}

				var rcInit = U2fApi.u2fh_devs_init(out devicePointer);
				if (rcInit == U2fhRc.U2FH_NO_U2F_DEVICE)
				{
					await Task.Delay(250);
					continue;
				}

				if (rcInit != U2fhRc.U2FH_OK)
				{
					messageCallback("init_failed");
					result.ErrorMessage = rcInit.ToString();
					U2fApi.u2fh_global_done();
					return result;
				}

				// An AccessViolationException during discovery is reported as discover_failed with
				// the message "MemoryError".
				try
				{
					var rcDiscover = U2fApi.u2fh_devs_discover(devicePointer, 0);

					if (rcDiscover == U2fhRc.U2FH_NO_U2F_DEVICE)
					{
						await Task.Delay(250);
						continue;
					}

					continueSearch = false;
					if (rcDiscover != U2fhRc.U2FH_OK)
					{
						messageCallback("discover_failed");
						result.ErrorMessage = rcDiscover.ToString();
						U2fApi.u2fh_global_done();
						return result;
					}
				}
				catch (AccessViolationException)
				{
					messageCallback("discover_failed");
					result.ErrorMessage = "MemoryError";
					U2fApi.u2fh_global_done();
					return result;
				}
			}

			messageCallback("touch_for_authenticate");
			var authTask = Task.Factory.StartNew(() =>
			{
				try
				{
					foreach (var requestText in requests)
					{
						// Each request is serialized to JSON as the challenge text and sent with
						// its own AppId.
						var challengeObjectString = JsonConvert.SerializeObject(requestText);
						var rc = U2fApi.u2fh_authenticate(devicePointer, challengeObjectString, requestText.AppId, out IntPtr resPointer, U2fhCmdFlags.U2FH_REQUEST_USER_PRESENCE);

						if (rc == U2fhRc.U2FH_OK)
						{
							result.DeviceResult = Marshal.PtrToStringAnsi(resPointer);
							result.Status = FidoResultStatus.Success;
							messageCallback("authenticated");
							return result;
						}

						// A failed request only sets Status and the loop goes on, so the status
						// left is that of the last request tried. For example, if every request
						// fails with U2FH_AUTHENTICATOR_ERROR, the result is NotMatch; if any
						// later one succeeds, it is Success.
						if (rc == U2fhRc.U2FH_AUTHENTICATOR_ERROR)
						{
							result.Status = FidoResultStatus.NotMatch;
						}
						else
						{
							result.Status = FidoResultStatus.Fail;
						}
					}
				}
				catch (Exception e)
				{
					result.ErrorMessage = e.Message;
				}
				finally
				{
					U2fApi.u2fh_devs_done(devicePointer);
					U2fApi.u2fh_global_done();
				}

				return result;
			}, _cancellationTokenSource.Token);

			return await authTask;
		}

	}

	/// <summary>
	/// P/Invoke signatures for libu2f-host, all Cdecl, with return codes mapped to U2fhRc.
	/// </summary>
	public class U2fApi
	{
		public U2fApi()
		{
		}

		public const string DLL_FILE_NAME = "libu2f-host-1.dll";

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_devs_init", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_devs_init(out IntPtr intPtr);

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_devs_discover", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_devs_discover(IntPtr intPtr, long maxIndex);

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_global_init", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_global_init(U2fhInitFlags flags);

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_global_done", CallingConvention = CallingConvention.Cdecl)]
		public static extern void u2fh_global_done();

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_register", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_register(IntPtr intPtr, string challenge, string origin, out IntPtr response, U2fhCmdFlags flags);

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_authenticate", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_authenticate(IntPtr intPtr, string challenge, string origin, out IntPtr response, U2fhCmdFlags flags);

		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_register2", CallingConvention = CallingConvention.Cdecl)]
		public static extern U2fhRc u2fh_register2(IntPtr intPtr, string challenge, string origin, System.Text.StringBuilder response, out int response_len, U2fhCmdFlags flags);


		[DllImport(DLL_FILE_NAME, EntryPoint = "u2fh_devs_done", CallingConvention = CallingConvention.Cdecl)]
		public static extern void u2fh_devs_done(IntPtr intPtr);

		[DllImport("Kernel32.dll", EntryPoint = "WebAuthNAuthenticatorMakeCredential", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr WebAuthNAuthenticatorMakeCredential(
			IntPtr hWnd, // Parent UI Window Handle associated with the current client's receiving thread
			WEBAUTHN_RP_ENTITY_INFORMATION pRpInformation, // Relying Party Entity information
			WEBAUTHN_USER_ENTITY_INFORMATION pUserInformation, // User Entity information
			WEBAUTHN_COSE_CREDENTIAL_PARAMETERS pPubKeyCredParams, // credential algorithm structure
			WEBAUTHN_CLIENT_DATA pWebAuthNClientData, // client data                                                    
			WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS pWebAuthNMakeCredentialOptions, // Options
			out WEBAUTHN_CREDENTIAL_ATTESTATION ppWebAuthNCredentialAttestation // credential attestation
			);
	}
}
