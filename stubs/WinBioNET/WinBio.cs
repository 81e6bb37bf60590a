// Stand-in for the WinBioNET package (the .NET wrapper of the Windows Biometric Framework, winbio.dll), which the package
// registry here does not serve, and for the fingerprint reader behind it. The folder named by the WINBIO_SENSOR_DIR
// environment variable is the one sensor unit (no folder: no unit). An image file put into it is a finger laid on the
// sensor: CaptureSample waits for one, takes it as the raw sample and removes it; closing the session cancels the wait.
// Only the members DNAService calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using WinBioNET.Enums;

namespace WinBioNET.Enums
{
	public enum WinBioBiometricType { Fingerprint = 8 }
	public enum WinBioPoolType { System = 1 }
	public enum WinBioSessionFlag { Raw = 1 << 16 }
	public enum WinBioDatabaseId { Default = 1 }
	public enum WinBioBirPurpose { NoPurposeAvailable = 0 }
	public enum WinBioBirDataFlags { Raw = 0x20 }
	public enum WinBioRejectDetail { None = 0, PoorQuality = 7 }
}

namespace WinBioNET
{
	public struct WinBioSessionHandle
	{
		internal int Value;
		public bool IsValid => Value != 0;
		public void Invalidate() => Value = 0;
	}

	public class WinBioUnitSchema
	{
	}

	public class WinBioException : Exception
	{
		public WinBioException(string message) : base(message) { }
	}

	public static class WinBio
	{
		private static readonly HashSet<int> OpenSessions = new HashSet<int>();
		private static int _lastSession;

		private static string SensorDir => Environment.GetEnvironmentVariable("WINBIO_SENSOR_DIR");

		public static WinBioUnitSchema[] EnumBiometricUnits(WinBioBiometricType type)
		{
			var dir = SensorDir;
			return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? new[] { new WinBioUnitSchema() } : new WinBioUnitSchema[0];
		}

		public static WinBioSessionHandle OpenSession(WinBioBiometricType type, WinBioPoolType pool, WinBioSessionFlag flags, int[] unitArray, WinBioDatabaseId database)
		{
			if (EnumBiometricUnits(type).Length == 0)
			{
				throw new WinBioException("WINBIO_E_NO_MATCHING_UNITS");
			}
			lock (OpenSessions)
			{
				OpenSessions.Add(++_lastSession);
				return new WinBioSessionHandle { Value = _lastSession };
			}
		}

		public static void CloseSession(WinBioSessionHandle session)
		{
			lock (OpenSessions)
			{
				if (!OpenSessions.Remove(session.Value))
				{
					throw new WinBioException("E_HANDLE");
				}
			}
		}

		public static void AcquireFocus(WinBioSessionHandle session) => CheckOpen(session);

		public static void ReleaseFocus(WinBioSessionHandle session) => CheckOpen(session);

		/// <summary>Waits until an image is laid on the sensor or the session is closed.</summary>
		public static void CaptureSample(WinBioSessionHandle session, WinBioBirPurpose purpose, WinBioBirDataFlags flags, out WinBioRejectDetail rejectDetail, out Bitmap sample)
		{
			while (true)
			{
				lock (OpenSessions)
				{
					if (!OpenSessions.Contains(session.Value))
					{
						throw new WinBioException("WINBIO_E_CANCELED");
					}
				}
				var file = Directory.Exists(SensorDir) ? new DirectoryInfo(SensorDir).GetFiles().OrderBy(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
				if (file != null)
				{
					var bytes = File.ReadAllBytes(file.FullName);
					file.Delete();
					try
					{
						using (var image = Image.FromStream(new MemoryStream(bytes)))
						{
							sample = new Bitmap(image);
							rejectDetail = WinBioRejectDetail.None;
							return;
						}
					}
					catch (ArgumentException)
					{
						sample = null;
						rejectDetail = WinBioRejectDetail.PoorQuality;
						return;
					}
				}
				Thread.Sleep(100);
			}
		}

		private static void CheckOpen(WinBioSessionHandle session)
		{
			lock (OpenSessions)
			{
				if (!OpenSessions.Contains(session.Value))
				{
					throw new WinBioException("E_HANDLE");
				}
			}
		}
	}
}
