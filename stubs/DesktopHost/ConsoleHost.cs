// Part of the stand-in for the WPF head: its window. Starts the UI thread, runs the app there, prints the page
// whenever it changes and feeds typed commands (from a terminal, tmux or a pipe) to the TextRenderer.
using System;
using System.IO;
using System.Threading;
using Ralmefen.DNA.Client.Services;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.DesktopHost.Services;
using Xamarin.Forms;

namespace Ralmefen.DNA.DesktopHost
{
    public sealed class ConsoleHost
    {
        private readonly object _printLock = new object();
        private string _lastScreen;

        public ConsoleHost(TextWriter output)
        {
            Output = output;
            Loop = new UiLoop { UnhandledException = e => Print($"! error: {e.GetBaseException().Message}") };
            Loop.Invoke(() =>
            {
                HeadlessForms.Init(Loop);
                Renderer = new TextRenderer();
                return 0;
            });
        }

        public UiLoop Loop { get; }
        public TextRenderer Renderer { get; private set; }
        public TextWriter Output { get; }
        public Application App { get; private set; }

        /// <summary>How long the UI thread must stay quiet before a page counts as settled (ms).</summary>
        public int SettleMs { get; set; } = 300;

        public void Start(Func<Application> createApp)
        {
            App = Loop.Invoke(() =>
            {
                var app = createApp();
                Application.Current = app;
                app.SendStart();
                return app;
            });
        }

        /// <summary>Closes the window: the app goes to sleep and the UI thread ends.</summary>
        public void Stop()
        {
            Loop.Invoke(() =>
            {
                App?.SendSleep();
                // The app's work ends with its window, as when the process exits: its channels close and its log ends.
                AppNavigation.Resolve<IWssNotificationCollection>().DisconnectAll();
                (AppNavigation.Resolve<ILoggerService>() as LoggerService)?.Close();
                Renderer.Detach();
                return 0;
            });
            Loop.Stop();
            Loop.Thread.Join(15000);
        }

        /// <summary>The page once the app has settled.</summary>
        public string Screen()
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            string screen;
            do
            {
                Loop.WaitIdle(SettleMs, 15000);
                screen = Loop.Invoke(Renderer.Render);
            }
            while (screen.Contains(TextRenderer.Busy) && DateTime.UtcNow < end && Sleep());
            return screen;
        }

        private static bool Sleep()
        {
            Thread.Sleep(200);
            return true;
        }

        /// <summary>Runs one command; returns the page after it (or the error).</summary>
        public string Run(string command)
        {
            Loop.WaitIdle(SettleMs, 15000);
            var parts = command.Trim().Split(new[] { ' ' }, 2);
            if (parts[0] == "wait")
                return Wait(parts.Length > 1 ? parts[1] : "1");
            if (parts[0] == "show" || parts[0] == "")
                return Screen();
            var error = Loop.Invoke(() => Renderer.Execute(command));
            return error != null ? $"! {error}\n" : Screen();
        }

        private string Wait(string what)
        {
            if (double.TryParse(what, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            {
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                return Screen();
            }
            var end = DateTime.UtcNow.AddSeconds(30);
            string screen;
            while (!(screen = Screen()).Contains(what, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.UtcNow > end)
                    return $"! timed out waiting for '{what}'\n{screen}";
                Thread.Sleep(200);
            }
            return screen;
        }

        public void Print(string screen)
        {
            lock (_printLock)
            {
                Output.Write(screen);
                Output.Flush();
                if (!screen.StartsWith("!"))
                    _lastScreen = screen;
            }
        }

        /// <summary>Reads commands until 'quit' or the end of input; pages that change by themselves are printed too.</summary>
        public void RunConsole(TextReader input)
        {
            // Like Application.Current.Shutdown(): the whole program ends.
            Loop.Invoke(() => Renderer.Quit = () =>
            {
                Output.Flush();
                Environment.Exit(0);
            });
            Print(Screen());
            var watcher = new Timer(_ =>
            {
                if (!Loop.IsIdle(SettleMs))
                    return;
                var screen = Loop.Invoke(Renderer.Render);
                lock (_printLock)
                    if (screen != _lastScreen)
                        Print(screen);
            }, null, 1000, 1000);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.TrimStart().StartsWith("#"))
                    continue;
                if (input != Console.In || Console.IsInputRedirected)
                    lock (_printLock)
                        Output.WriteLine($"> {line}");
                var screen = Run(line);
                lock (_printLock)
                    if (screen != _lastScreen || !line.StartsWith("wait"))
                        Print(screen);
            }
            watcher.Dispose();
        }
    }
}
