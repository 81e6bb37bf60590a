/*
 * Maps the running platform, as reported by IPlatformService, to a software identifier string.
 * Checks run in the order Android, iOS, WPF, Mac, UWP and the first match wins; WPF and UWP share
 * one identifier, and an unrecognised platform throws InvalidOperationException.
 */
using Ralmefen.DNA.Base.Interfaces;
using System;

namespace Ralmefen.DNA.Base.Helpers
{
    public static class GeneralDNAHelper
    {
        public static string GetSoftware(IPlatformService platformService)
        {
            if(platformService.IsAndroid())
            {
                return "Android";
            }

            if (platformService.IsIOS())
            {
                return "iOS";
            }

            if (platformService.IsWPF())
            {
                return "WINDOWS_AGENT";
            }

            if (platformService.IsMac())
            {
                return "DNA_MACOS";
            }

            if (platformService.IsUWP())
            {
                return "WINDOWS_AGENT";
            }

            throw new InvalidOperationException("Not suppoted Software for GetTokenAssignments");
        }
    }
}
