using DNA.WPF.Common;
using Ralmefen.DNA.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DNAService.Tests
{
	/// <summary>
	/// Starts the built DNAService.exe with mono-service, as the README does, from a copy whose config names a free port.
	/// The device folders the stand-ins look at sit in a temp folder; a test creates one to plug that device in.
	/// </summary>
	public sealed class ServiceFixture : IDisposable
	{
		public readonly string Root, U2fDir, Fido2Dir, SensorDir, Address;
		private readonly string _lockFile;

		public ServiceFixture()
		{
			Root = Path.Combine(Path.GetTempPath(), "dnasvc-" + Guid.NewGuid().ToString("N"));
			U2fDir = Path.Combine(Root, "u2f");
			Fido2Dir = Path.Combine(Root, "fido2");
			SensorDir = Path.Combine(Root, "sensor");
			_lockFile = Path.Combine(Root, "service.lock");
			var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
			var here = AppDomain.CurrentDomain.BaseDirectory;
			foreach (var file in Directory.GetFiles(here, "*.dll").Concat(Directory.GetFiles(here, "*.so")).Append(Path.Combine(here, "DNAService.exe")))
			{
				File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
			}

			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var config = Regex.Replace(File.ReadAllText(Path.Combine(here, "DNAService.exe.config")), @"127\.0\.0\.1:\d+", "127.0.0.1:" + port);
			File.WriteAllText(Path.Combine(bin, "DNAService.exe.config"), config);
			Address = Regex.Match(config, @"net\.tcp://[^""]+").Value;

			var start = new ProcessStartInfo("mono-service", $"-l:{_lockFile} -d:{bin} DNAService.exe") { UseShellExecute = false };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["U2FH_DEVICE_DIR"] = U2fDir;
			start.EnvironmentVariables["FIDO2NET_DEVICE_DIR"] = Fido2Dir;
			start.EnvironmentVariables["WINBIO_SENSOR_DIR"] = SensorDir;
			Process.Start(start).WaitForExit();
			for (var i = 0; ; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
					{
						break;
					}
				}
				catch (SocketException) when (i < 100)
				{
					Thread.Sleep(200);
				}
			}
		}

		public static string Code() => AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

		public static bool IsValid(string code) => AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, code);

		public void Dispose()
		{
			if (File.Exists(_lockFile))
			{
				var pid = int.Parse(File.ReadAllText(_lockFile).Trim());
				Process.Start("kill", "-TERM " + pid).WaitForExit();
				try
				{
					// OnStop waits for calls still running; a scan left running would hold it for 50 s.
					var service = Process.GetProcessById(pid);
					if (!service.WaitForExit(10000))
					{
						service.Kill();
					}
				}
				catch (ArgumentException)
				{
				}
			}
			Directory.Delete(Root, true);
		}
	}

	/// <summary>A WCF duplex client of the contract, as the WPF head makes one, over the service's net.tcp endpoint.</summary>
	public sealed class Client : IDisposable
	{
		public readonly List<string> Messages = new List<string>();
		public readonly IDNAAuthServiceContract Service;
		private readonly DuplexChannelFactory<IDNAAuthServiceContract> _factory;

		public Client(string address)
		{
			var callback = new Callback(m => { lock (Messages) Messages.Add(m); });
			var binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromMinutes(2) };
			_factory = new DuplexChannelFactory<IDNAAuthServiceContract>(new InstanceContext(callback), binding, new EndpointAddress(address));
			Service = _factory.CreateChannel();
		}

		/// <summary>Callbacks are dispatched on WCF's own threads, not posted to the test runner's synchronization context.</summary>
		[CallbackBehavior(UseSynchronizationContext = false)]
		private sealed class Callback : DNAServiceDuplexCallback
		{
			public Callback(Action<string> messageCallback) : base(messageCallback) { }
		}

		/// <summary>Abort, not Close: on Mono closing a duplex channel waits out its CloseTimeout.</summary>
		public void Dispose()
		{
			((IClientChannel)Service).Abort();
			_factory.Abort();
		}
	}
}
