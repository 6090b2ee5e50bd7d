// Stand-in for Steamworks.NET (SteamApps, SteamUtils, AppId_t) and its sample script SteamManager, as a running
// Steam client that does not own the game sees them: Steam is initialised and the app is not subscribed.
using System;
using UnityEngine;

namespace Steamworks
{
    [Serializable]
    public struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }
    }

    public static class SteamApps
    {
        public static bool BIsSubscribed() => false;

        public static bool BIsSubscribedApp(AppId_t appID) => false;
    }

    public static class SteamUtils
    {
        /// <summary>The running app's id: as Steam does for a development build, the number in steam_appid.txt
        /// beside the program or in the working folder; AppId_t.Invalid without that file.</summary>
        public static AppId_t GetAppID()
        {
            foreach (string dir in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
            {
                string path = System.IO.Path.Combine(dir, "steam_appid.txt");
                if (System.IO.File.Exists(path) && uint.TryParse(System.IO.File.ReadAllText(path).Trim(), out uint id))
                {
                    return new AppId_t(id);
                }
            }
            return AppId_t.Invalid;
        }
    }
}

/// <summary>Stand-in for the Steamworks.NET sample script: Initialized tells whether SteamAPI.Init succeeded.</summary>
[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    public static bool Initialized => true;
}
