/*
 * Captures one raw fingerprint sample on a background task through WinBioNET and the Windows
 * Biometric Framework; the caller reads the result properties once Scanned turns true. A scan
 * checks that a fingerprint unit exists, opens a raw system-pool session if needed, takes focus,
 * captures, and then releases focus and closes the session.
 */
using System;
using System.Drawing;
using WinBioNET;
using WinBioNET.Enums;
using System.Threading.Tasks;

namespace DNAService
{
	public class FingerprintService
	{
		private WinBioSessionHandle _session;
		private Bitmap _scannedBitmap;
		private string _scannedMessage;
		private bool _scanned;

		public Bitmap ScannedBitmap
		{
			get { return _scannedBitmap; }
			set { _scannedBitmap = value; }
		}

		public string ScannedMessage
		{
			get { return _scannedMessage; }
		}

		public bool Scanned
		{
			get { return _scanned; }
		}

		public void StartSession()
		{
			if (_session.IsValid)
				return;

			_session = WinBio.OpenSession(
						WinBioBiometricType.Fingerprint,
						WinBioPoolType.System,
						WinBioSessionFlag.Raw,
						null,
						WinBioDatabaseId.Default);
		}

		public void ScanPrint()
		{
			// Results are cleared before the task starts so a caller polling Scanned does not see
			// the previous scan's values.
			_scanned = false;
			_scannedMessage = null;
			_scannedBitmap = null;
			Task.Factory.StartNew(() =>
			{
				try
				{
					var units = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);

					if (units.Length == 0)
					{
						_scannedMessage = "res_no_fingerprint_device";
						_scanned = true;
						return;
					}

					if (!_session.IsValid)
					{
						StartSession();
					}

					WinBio.AcquireFocus(_session);

					Bitmap bitmap;
					WinBioRejectDetail rejectD;
					WinBio.CaptureSample(_session, WinBioBirPurpose.NoPurposeAvailable, WinBioBirDataFlags.Raw, out rejectD, out bitmap);
					if (rejectD != 0)
					{
						_scannedMessage = rejectD.ToString();
					}
					else
					{
						_scannedBitmap = bitmap;
					}
				}
				catch (WinBioException e)
				{
					_scannedMessage = e.Message;
				}
				finally
				{
					try
					{
						WinBio.ReleaseFocus(_session);
					}
					catch (WinBioException)
					{
					}
					// Scanned is set only after the bitmap or message, so the readers find those
					// already filled in.
					_scanned = true;
					Cleanup();

				}
			});
		}

		public void Cleanup()
		{
			try
			{
				WinBio.CloseSession(_session);
				_session.Invalidate();
			}
			catch (Exception)
			{
			}
		}
	}
}
