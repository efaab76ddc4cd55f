// Stand-in for Steamworks.NET: the Steam client's language comes from the environment variable STEAM_LANGUAGE;
// without it, Steam counts as not running and the call throws, as Steamworks.NET does.
using System;

namespace Steamworks
{
    public static class SteamApps
    {
        public static string GetCurrentGameLanguage()
            => Environment.GetEnvironmentVariable("STEAM_LANGUAGE")
               ?? throw new InvalidOperationException("Steamworks is not initialized.");
    }
}
