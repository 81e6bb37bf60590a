// Stand-in for Xamarin.Forms.Platform.WPF's platform layer (what Forms.Init installs in the WPF head): the UI thread
// (a single-threaded loop with its own SynchronizationContext, as WPF's Dispatcher is), Device.PlatformServices,
// Device.Info, the system resources and the animation ticker. No drawing: TextRenderer shows the pages as text.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Ralmefen.DNA.DesktopHost
{
    /// <summary>The UI thread: runs posted work one item at a time, like WPF's Dispatcher.</summary>
    public sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object, bool)> _queue = new BlockingCollection<(SendOrPostCallback, object, bool)>();
        private long _lastWorkTicks = DateTime.UtcNow.Ticks;

        private static readonly AsyncLocal<UiLoop> Owner = new AsyncLocal<UiLoop>();

        public Thread Thread { get; }
        public Action<Exception> UnhandledException { get; set; }

        /// <summary>
        /// The UI thread of the window whose work is running: it flows into the timers and tasks the app starts there,
        /// so an app whose window has closed can't reach the UI of the next one started in this process.
        /// </summary>
        public static UiLoop Of(UiLoop fallback) => Owner.Value ?? fallback;

        public UiLoop()
        {
            Thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => Add((d, state, true));

        /// <summary>Work that does not count as activity (animation frames).</summary>
        public void PostQuiet(Action action) => Add((_ => action(), null, false));

        /// <summary>Work posted after the window closed is dropped.</summary>
        private void Add((SendOrPostCallback, object, bool) work)
        {
            try
            {
                _queue.Add(work);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == Thread)
                return func();
            var tcs = new TaskCompletionSource<T>();
            Post(_ => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } }, null);
            return tcs.Task.GetAwaiter().GetResult();
        }

        public void Stop() => _queue.CompleteAdding();

        /// <summary>True once nothing has been queued or run for <paramref name="settleMs"/>.</summary>
        public bool IsIdle(int settleMs) =>
            _queue.Count == 0 && (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastWorkTicks))).TotalMilliseconds >= settleMs;

        public void WaitIdle(int settleMs, int maxMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (!IsIdle(settleMs) && DateTime.UtcNow < end)
                Thread.Sleep(20);
        }

        private void Run()
        {
            Owner.Value = this;
            SetSynchronizationContext(this);
            foreach (var (callback, state, counts) in _queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception e) { UnhandledException?.Invoke(e); }
                if (counts)
                    Interlocked.Exchange(ref _lastWorkTicks, DateTime.UtcNow.Ticks);
            }
        }
    }

    public sealed class HeadlessPlatformServices : IPlatformServices
    {
        private readonly UiLoop _loop;

        public HeadlessPlatformServices(UiLoop loop, string runtimePlatform)
        {
            _loop = loop;
            RuntimePlatform = runtimePlatform;
        }

        public string RuntimePlatform { get; }
        public bool IsInvokeRequired => Thread.CurrentThread != _loop.Thread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => UiLoop.Of(_loop).Post(_ => action(), null);
        public Ticker CreateTicker() => new HeadlessTicker(_loop);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Micro ? 10 : size == NamedSize.Small ? 12 : size == NamedSize.Large ? 18 : 14;

        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(new MemoryStream());
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[open] {uri}");
        public void QuitApplication() => Environment.Exit(0);
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        /// <summary>Device.StartTimer: the callback runs on the UI thread until it returns false.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            var loop = UiLoop.Of(_loop);
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null), null, interval, interval);
        }
    }

    public sealed class HeadlessTicker : Ticker
    {
        private readonly UiLoop _loop;
        private Timer _timer;

        public HeadlessTicker(UiLoop loop) { _loop = loop; }

        protected override void EnableTimer() => _timer = new Timer(_ => _loop.PostQuiet(() => SendSignals()), null, 0, 16);

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public sealed class HeadlessSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1280, 800);
        public override Size ScaledScreenSize => new Size(1280, 800);
        public override double ScalingFactor => 1;
    }

    public static class HeadlessForms
    {
        public static void Init(UiLoop loop, string runtimePlatform = "WPF")
        {
            Device.PlatformServices = new HeadlessPlatformServices(loop, runtimePlatform);
            // Ticker.Default is process-wide: a new UI loop (the next start in the same process) needs its own ticker.
            Ticker.SetDefault(null);
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Desktop);
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResourcesProvider>();
        }
    }
}
