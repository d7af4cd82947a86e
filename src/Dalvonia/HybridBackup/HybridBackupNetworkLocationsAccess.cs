/*
 * Connects to and disconnects from Windows network locations, given as UNC paths or paths on
 * mapped drives, through the mpr.dll networking functions, and maps their error codes to
 * NetworkLocationsAccessErrorCodes. A path must be rooted and must resolve to a remote name,
 * either directly from the UNC form or by asking Windows which share a drive letter maps to. The
 * shared instance records whether it made a connection itself, and an ordinary disconnect only
 * cancels such a connection. ValidateConnectionToRemoteNetworkLocation tries to connect and
 * reports each outcome through a callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Dalvonia.CommonTypes;

namespace Dalvonia.HybridBackup
{
    public class HybridNetworkLocationsAccess
    {
        /// <summary>
        /// The constructor is private, so this is the only instance, and the credentials flag below
        /// is shared by all callers.
        /// </summary>
        public static readonly HybridNetworkLocationsAccess INSTANCE = new HybridNetworkLocationsAccess();


        /// <summary>
        /// Field order follows the Win32 NETRESOURCE structure. As a class it is passed by
        /// reference to WNetAddConnection2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        }


        [DllImport("Mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(
          NETRESOURCE lpNetResource,
          string lpPassword,
          string lpUsername,
          int dwFlags);
        [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(
          string lpName,
          int dwFlags,
          bool fForce);


        /// <summary>
        /// Returns the remote name that a local drive name such as Z: is connected to. length is in
        /// characters and is updated to the needed size when the buffer is too small.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder remoteName,
            ref int length);

        internal const int RESOURCETYPE_ANY = 0;
        internal const int NO_ERROR = 0;
        internal const int ERROR_ALREADY_ASSIGNED = 85;    // network resource is already connected
        internal const int ERROR_INVALID_PASSWORD = 86;    // username and password combination is incorrect
        internal const int ERROR_LOGON_FAILURE = 1326;     // username and password combination is incorrect
        internal const int ERROR_BAD_USERNAME = 2202;     // username is incorrect
        internal const int ERROR_BAD_NETPATH = 53;    //path is incorrect
        internal const int ERROR_ACCESS_DENIED = 5;  // user don't have credentials
        internal const int ERROR_MORE_DATA = 234;      // required buffer size

        /// <summary>
        /// True only after a connect without skipCredentialValidation succeeded. A non-skipping
        /// disconnect clears it, and so does a non-skipping connect that rejects its path.
        /// </summary>
        private bool connectionCreatedWithCredentials = false;

        private HybridNetworkLocationsAccess() { }


        /// <summary>
        /// OnPromptUser receives a message key and whether a yes/no answer is wanted. Its result is
        /// used only for the existing-connection question.
        /// </summary>
        public bool ValidateConnectionToRemoteNetworkLocation(string path, string password, string username, Func<string, bool, bool> OnPromptUser)
        {
            NetworkLocationsAccessErrorCodes connOutput = ConnectToRemoteNetworkLocation(path, password, username, false);
            switch (connOutput)
            {
                case NetworkLocationsAccessErrorCodes.Success:
                    return true;
                case NetworkLocationsAccessErrorCodes.NotValidUsernameOrPassword:
                    OnPromptUser("USERNAME_OR_PASSWORD_INCORRECT", false);
                    return false;
                case NetworkLocationsAccessErrorCodes.AccessDenied:
                    OnPromptUser("HYBRID_LOCATION_ACCESS_DENIED", false);
                    return false;
                case NetworkLocationsAccessErrorCodes.ConnectionAlreadyExist:
                    if (OnPromptUser("HYBRID_LOCATION_VALIDATE_CONNECTION", true))
                    {
                        // The forced disconnect and the reconnect both pass
                        // skipCredentialValidation true, so they leave the credentials flag as it
                        // was.
                        if (DisconnectFromRemoteNetworkLocation(path, true) == NetworkLocationsAccessErrorCodes.Success)
                        {
                            //we need to give OS some time to refresh the connections...
                            Thread.Sleep(1000);
                            if (ConnectToRemoteNetworkLocation(path, password, username, true) == NetworkLocationsAccessErrorCodes.Success)
                            {
                                return true;
                            }
                        }
                    }
                    OnPromptUser("HYBRID_LOCATION_SOMETHING_WENT_WRONG", false);
                    return false;
                case NetworkLocationsAccessErrorCodes.NotValidPath:
                    OnPromptUser("HYBRID_LOCATION_INVALID_PATH", false);
                    return false;
                default:
                    OnPromptUser("HYBRID_LOCATION_SOMETHING_WENT_WRONG", false);
                    return false;

            }
        }

        /// <summary>
        /// Uses the backup folder and credentials from the saved settings.
        /// </summary>
        public NetworkLocationsAccessErrorCodes ConnectToRemoteNetworkLocation()
        {
            return ConnectToRemoteNetworkLocation(Settings.GetInstance()._Configurations.HybridBackupFolder, Settings.GetInstance()._Configurations.HybridPasswordProtectionPassword, Settings.GetInstance()._Configurations.HybridPasswordProtectionUserName);
        }

        public NetworkLocationsAccessErrorCodes ConnectToRemoteNetworkLocation(string path, string password, string username, bool skipCredentialValidation = false)
        {
            string remotePath;
            if (!IsValidPath(path, out remotePath))
            {

                if (!skipCredentialValidation)
                {
                    connectionCreatedWithCredentials = false;
                }
                return NetworkLocationsAccessErrorCodes.NotValidPath;
            }


            return DoConnect(path, password, username, skipCredentialValidation, remotePath);
        }

        private NetworkLocationsAccessErrorCodes DoConnect(string path, string password, string username, bool skipCredentialValidation, string remotePath)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_ANY;

            // For a drive path such as Z:\backup the local name becomes Z:, so the share is mapped
            // to that letter. A UNC path keeps the empty local name and connects without a drive
            // letter.
            if (!path.StartsWith("\\\\"))
            {
                nr.lpLocalName = Directory.GetDirectoryRoot(path).Replace(Path.DirectorySeparatorChar.ToString(), "");
            }
            nr.lpRemoteName = remotePath;
            // A null provider lets Windows pick the network provider.
            nr.lpProvider = null;



            // Flags 0 makes a connection that is not remembered across logons.
            int result = WNetAddConnection2(nr, password, username, 0);

            if (result != NO_ERROR)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to open connection to network location \"" + path + "\" Due to error " + result, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Warning);
                switch (result)
                {
                    case ERROR_INVALID_PASSWORD:
                    case ERROR_LOGON_FAILURE:
                    case ERROR_BAD_USERNAME:
                        return NetworkLocationsAccessErrorCodes.NotValidUsernameOrPassword;
                    case ERROR_ACCESS_DENIED:
                        return NetworkLocationsAccessErrorCodes.AccessDenied;
                    case ERROR_ALREADY_ASSIGNED:
                        return NetworkLocationsAccessErrorCodes.ConnectionAlreadyExist;
                    case ERROR_BAD_NETPATH:
                        return NetworkLocationsAccessErrorCodes.NotValidPath;
                    default:
                        return NetworkLocationsAccessErrorCodes.Unknown;
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Open connection to network location \"" + path + "\" successed " + result, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Warning);

                if (!skipCredentialValidation)
                {
                    connectionCreatedWithCredentials = true;
                }
                return NetworkLocationsAccessErrorCodes.Success;
            }
        }

        private bool IsValidPath(string path, out string remotePath)
        {
            remotePath = string.Empty;
            // The order of the checks matters: IsNetworkPath is reached only for a non-blank
            // rooted path.
            return !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && IsNetworkPath(path, out remotePath);
        }

        private bool IsNetworkPath(string path, out string remotePath)
        {
            remotePath = string.Empty;
            if (path.StartsWith("\\\\"))
            {
                // \\server\share\ becomes \\server\share, which is the form passed as the remote
                // name.
                path = path.TrimEnd(Path.DirectorySeparatorChar);
                remotePath = path;
                return true;
            }
            return IsMappedNetworkDrive(path, out remotePath);
        }

        private bool IsMappedNetworkDrive(string path, out string remotePath)
        {
            remotePath = string.Empty;
            // Reduces the path to its drive name: Z:\backup gives Z:.
            path = Directory.GetDirectoryRoot(path).Replace(Path.DirectorySeparatorChar.ToString(), "");

            StringBuilder sb = new StringBuilder(512);
            int size = sb.Capacity;

            // The first call uses a 512-character buffer. If Windows reports that more is needed,
            // it tries once more with a buffer of the returned size. Other return codes are not
            // checked; an empty result, as for a local drive, means the path is not on a network
            // drive.
            if (WNetGetConnection(path, sb, ref size) == ERROR_MORE_DATA)
            {
                sb = new StringBuilder(size);
                WNetGetConnection(path, sb, ref size);
            }

            remotePath = sb.ToString();
            return !string.IsNullOrWhiteSpace(remotePath);
        }

        public NetworkLocationsAccessErrorCodes DisconnectFromRemoteNetworkLocation()
        {
            return DisconnectFromRemoteNetworkLocation(Settings.GetInstance()._Configurations.HybridBackupFolder);
        }


        /// <summary>
        /// Without skipCredentialValidation it returns Success and does nothing unless this
        /// instance made the current connection itself.
        /// </summary>
        public NetworkLocationsAccessErrorCodes DisconnectFromRemoteNetworkLocation(string path, bool skipCredentialValidation = false)
        {
            if (!skipCredentialValidation && !connectionCreatedWithCredentials)
            {
                return NetworkLocationsAccessErrorCodes.Success;
            }

            //check if the path is a network path
            string remotePath;
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !IsNetworkPath(path, out remotePath))
            {
                return NetworkLocationsAccessErrorCodes.NotValidPath;
            }

            if (!path.StartsWith("\\\\"))
            {
                path = Directory.GetDirectoryRoot(path).Replace(Path.DirectorySeparatorChar.ToString(), "");
            }
            else
            {
                path = path.TrimEnd(Path.DirectorySeparatorChar);
            }

            // With fForce true the connection is cancelled even if files on it are still open.
            int result = WNetCancelConnection2(path, 0, true);
            // The flag is cleared before the result is checked, so a failed cancel also forgets
            // the connection.
            if (!skipCredentialValidation)
            {
                connectionCreatedWithCredentials = false;
            }

            if (result != NO_ERROR)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to close connection to network location \"" + path + "\" Due to error " + result, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Warning);


                return NetworkLocationsAccessErrorCodes.Unknown;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Close connection to network location \"" + path + "\" successed " + result, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Warning);
                return NetworkLocationsAccessErrorCodes.Success;
            }
        }
    }
}
