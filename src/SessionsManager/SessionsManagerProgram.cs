// SessionsManager.exe's start (missing from the first commit): PritaFen's SessionInfo runs it beside itself with one
// switch and its -p/-a/-i/-u/-d/-s values, and reads its exit code (0: done); -List writes _sinf.xml for SessionInfo.
using System;
using System.Text;

namespace Dalvonia
{
    internal static class SessionsManagerProgram
    {
        private static int Main(string[] args)
        {
            SessionLogger.InitLog("SessionsManager.txt");
            try
            {
                var manager = new SessionManager();
                var info = new DalvoniaProcessInfo
                {
                    processPath = Value(args, "-p"),
                    processArgs = Arguments(Value(args, "-a")),
                    sessionUsername = Value(args, "-u"),
                    sessionDomain = Value(args, "-d"),
                    sessionSID = Value(args, "-s")
                };
                switch (args.Length > 0 ? args[0] : string.Empty)
                {
                    case "-List":
                        manager.ListSessions();
                        return 0;
                    case "-RunSession":
                        info.SessionID = Convert.ToInt32(Value(args, "-i"));
                        return manager.LaunchProcessInSessionId(info) ? 0 : 1;
                    case "-RunInst":
                        return manager.LaunchProcessAsInstaller(false, info.processPath, info.processArgs) ? 0 : 1;
                    case "-RunInstSys":
                        return manager.LaunchProcessAsInstaller(false, info.processPath, info.processArgs, false) ? 0 : 1;
                    case "-RunUser":
                        return manager.LaunchProcessAsUser(info) ? 0 : 1;
                }
                SessionLogger.LogError("Unknown switch: " + string.Join(" ", args));
            }
            catch (Exception ex)
            {
                SessionLogger.LogException("SessionsManager " + string.Join(" ", args), ex);
            }
            return 1;
        }

        private static string Value(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        // SessionInfo sends the arguments in Base64, their leading '-' taken off
        private static string Arguments(string encoded)
        {
            string arguments = string.IsNullOrEmpty(encoded) ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            return arguments.Length == 0 ? arguments : "-" + arguments;
        }
    }
}
