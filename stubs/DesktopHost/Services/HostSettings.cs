// Settings of the stand-in WPF head (stubs/DesktopHost): where its data lives and where its software devices read
// their input. The data folder stands for the user's LocalApplicationData, so a run never touches a real profile.
using System;
using System.IO;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public static class HostSettings
    {
        /// <summary>--data DIR or DNA_HOST_DATA; default ./dna-host-data.</summary>
        public static string DataPath { get; set; } = Path.GetFullPath(Environment.GetEnvironmentVariable("DNA_HOST_DATA") ?? "dna-host-data");

        /// <summary>--hello or DNA_HOST_HELLO=1: the PC offers Windows Hello.</summary>
        public static bool WindowsHello { get; set; } = Environment.GetEnvironmentVariable("DNA_HOST_HELLO") == "1";

        /// <summary>The renderer, for the devices that ask the user something (card id, image file, consent).</summary>
        public static TextRenderer Renderer { get; set; }

        public static string File(string name) => Path.Combine(DataPath, name);
    }
}
