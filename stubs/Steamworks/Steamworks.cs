// Stand-in for Steamworks.NET (SteamApps, SteamUtils, AppId_t) and its sample script SteamManager, as a client
// with no Steam running sees them: Steam is not initialised and the app is not subscribed. Only a test's own
// call to SteamApps.SetSubscribedForTests changes that.
using System;
using UnityEngine;

namespace Steamworks
{
    [Serializable]
    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object other) => other is AppId_t o && Equals(o);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => x.m_AppId != y.m_AppId;
    }

    public static class SteamApps
    {
        // null: no Steam client (the default); true/false: a Steam client that does or does not own the app
        static bool? s_Subscribed;

        internal static bool SteamRunning => s_Subscribed.HasValue;

        /// <summary>Tests only: null = no Steam running (the default); true/false = Steam running and the app owned or not.</summary>
        public static void SetSubscribedForTests(bool? subscribed) => s_Subscribed = subscribed;

        public static bool BIsSubscribed() => s_Subscribed == true;

        public static bool BIsSubscribedApp(AppId_t appID) => s_Subscribed == true && appID == SteamUtils.GetAppID();
    }

    public static class SteamUtils
    {
        /// <summary>The running app's id: as Steam does for a development build, the number in steam_appid.txt
        /// beside the program or in the working folder; AppId_t.Invalid without Steam or without that file.</summary>
        public static AppId_t GetAppID()
        {
            if (!SteamApps.SteamRunning)
            {
                return AppId_t.Invalid;
            }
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
    public static bool Initialized => Steamworks.SteamApps.SteamRunning;
}
