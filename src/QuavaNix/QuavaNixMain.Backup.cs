// Piece of QuavaNixMain (missing from the first commit): the backup client. It owns the one DalvoniaBackupManager and
// hosts the local API's backup end, a ClientCommunicator on 127.0.0.1:BACKUPPORT (where PritaFen's CommClient forwards
// each request); its dispatcher answers each CommActions value through the class that does that job.
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;
using ClientCommunicator;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.InvisibleConfig;
using LanreNor;
using Microsoft.Win32;

[assembly: InternalsVisibleTo("Dalvonia.Tests")]

namespace QuavaNix
{
    public static partial class QuavaNixMain
    {
        private static DalvoniaBackupManager _backupManager;
        private static WebServiceHost _backupHost;

        /// <summary>Hosts the backup end on the BACKUPPORT of the registry.</summary>
        public static void StartBackupClient()
        {
            try
            {
                HostBackupClient(ReadBackupPort());
                new System.Threading.Thread(() => GetUserFlags(false)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed hosting the backup client", ex);
            }
        }

        /// <summary>Creates the backup manager, a ClientCommunicator on 127.0.0.1:port answering through it, and starts the backup.</summary>
        internal static void HostBackupClient(int port)
        {
            _backupManager = new DalvoniaBackupManager();
            _backupManager._UserUpdateFlagsComplete += OnUserFlags;
            var dispatcher = new EventDispatcher();
            dispatcher.InvokeActionEvent += DispatchBackupRequest;
            dispatcher.GetActionEvent += DispatchBackupRequest;

            var address = new Uri(string.Format("http://{0}:{1}/CloudBackupService", IPAddress.Loopback, port));
            _backupHost = new WebServiceHost(new ClientCommunicator.ClientCommunicator(dispatcher), address);
            _backupHost.AddServiceEndpoint(typeof(IClientCommunicator), new WebHttpBinding(), address).Behaviors.Add(new WebHttpBehavior());
            _backupHost.Open();
            _backupManager.vStartBackup();
            _backupManager.vStartSQLBackup();
        }

        // The port value CommClient reads: HKEY_LOCAL_MACHINE when it holds APIPORT or for a system backup, else HKEY_CURRENT_USER.
        private static int ReadBackupPort()
        {
            var settings = Settings.GetInstance();
            var keyPath = string.Format(@"SOFTWARE\{0}\{1}",
                settings._brandingVars.IsBranded ? settings._brandingVars.CompanyName : PritaFen.Defs.COMPANY_NAME,
                settings._brandingVars.IsBranded ? settings._brandingVars.ProductName : PritaFen.Defs.PRODUCT_NAME);
            using (var machineKey = Registry.LocalMachine.OpenSubKey(keyPath))
            using (var key = (settings.IsSystemBackup() || (machineKey != null && machineKey.GetValue("APIPORT") != null)
                ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(keyPath))
            {
                if (key == null || key.GetValue("BACKUPPORT") == null)
                    throw new Exception("No BACKUPPORT value under " + keyPath);
                return Convert.ToInt32(key.GetValue("BACKUPPORT"));
            }
        }

        private static void DispatchBackupRequest(WCFEventArgs e)
        {
            var request = e.MessageFormat == CommFormat.JSON ? e.TranslateJSON(e.Request) : e.Request;
            var answer = Answer(e.Action, request);
            e.Response = e.MessageFormat == CommFormat.JSON ? e.TranslateXML(answer) : answer;
        }

        private static string Answer(CommActions action, string request)
        {
            bool needRestart, runNow;
            switch (action)
            {
                case CommActions.GetStatus:
                    return "<root><status>" + _backupManager.GetBackupManagerStatus() + "</status></root>";
                case CommActions.StartBackupNow:
                case CommActions.PauseBackup:
                    // both wait for the backup's initialization (the policy of an activated machine)
                    if (!_backupManager.IsBackupInitialized())
                        return Result(DalvoniaErrorCodes.OperationFailed, "The backup is not initialized");
                    if (action == CommActions.StartBackupNow)
                        return RunNowIf(true);
                    else
                        _backupManager.vPauseBackup();
                    break;
                case CommActions.ResumeBackup:
                    _backupManager.vResumeBackup();
                    break;
                case CommActions.StopBackup:
                    _backupManager.vAbortbackup();
                    break;
                case CommActions.TurboMode:
                    _backupManager.SetBackupMode(eunmCPUMode.TurboMode);
                    break;
                case CommActions.SmartMode:
                    _backupManager.SetBackupMode(eunmCPUMode.SmartMode);
                    break;
                case CommActions.RestartFileScanner:
                    _backupManager.RestartScanner();
                    break;
                case CommActions.ListPendingFiles:
                    var pending = new InvisibleListPendingFiles(_backupManager).ListFiles(request);
                    return ListAnswer(pending.ErrorCode, pending.ErrorMessage, pending.ItemsXML);
                case CommActions.Activate:
                    // once activated, the backup starts as it does at the client's start
                    var activated = new InvisibleActivation().ActivateMachine(request);
                    if (activated == DalvoniaErrorCodes.Success)
                        _backupManager.vStartBackup();
                    return Result(activated, "");
                case CommActions.UpdateDataSelection:
                    if (!new InvisibleDataSelection().ApplySelections(request, out runNow))
                        return Result(DalvoniaErrorCodes.OperationFailed, "Failed applying the data selection");
                    if (_backupManager.IsBackupInitialized())
                    {
                        // the engine reads the new selection again: its scanner, filters and watcher
                        _backupManager.RestartScanner();
                        _backupManager.ReloadFilters();
                        _backupManager.RestartWatcher();
                    }
                    return RunNowIf(runNow);
                case CommActions.UpdateSettings:
                    if (!new InvisibleSettings().ApplySettings(request, out needRestart, out runNow))
                        return Result(DalvoniaErrorCodes.OperationFailed, "Failed applying the settings");
                    if (needRestart && _backupManager.IsBackupInitialized())
                        _backupManager.RestartScanner();
                    return RunNowIf(runNow);
                case CommActions.UpdateFilters:
                    new InvisibleFilters().ApplyFilters(request, out needRestart, out runNow);
                    if (needRestart && _backupManager.IsBackupInitialized())
                        _backupManager.ReloadFilters();
                    return RunNowIf(runNow);
                case CommActions.ListDevices:
                    var devices = new InvisibleListDevices().ListDevices(request);
                    return ListAnswer(devices.ErrorCode, devices.ErrorMessage, devices.ItemsXML);
                case CommActions.Browse:
                    var files = new InvisibleListFiles().ListFiles(request);
                    return ListAnswer(files.ErrorCode, files.ErrorMessage, files.ItemsXML);
                case CommActions.ListVersions:
                    var versions = new InvisibleListVersions().ListFiles(request);
                    return ListAnswer(versions.ErrorCode, versions.ErrorMessage, versions.ItemsXML);
                case CommActions.SetNetworkCredentials:
                    return SetNetworkCredentials(request);
                case CommActions.PING:
                    break;
                default:
                    return Result(DalvoniaErrorCodes.InvalidActionHeader, "Action not handled by the backup client: " + action);
            }
            return Result(DalvoniaErrorCodes.Success, "");
        }

        // <root><credentials><drive uri="\\server\share" username=".." password=".." domain=".."/></credentials></root>,
        // the drive attributes of the credentials file.
        private static string SetNetworkCredentials(string request)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(request);
            var creds = new System.Collections.Generic.List<NetworkCredentialsManager.NetCreds>();
            foreach (XmlElement drive in doc.SelectNodes("root/credentials/drive"))
                creds.Add(new NetworkCredentialsManager.NetCreds { URI = drive.GetAttribute("uri"), Username = drive.GetAttribute("username"), Password = drive.GetAttribute("password"), Domain = drive.GetAttribute("domain") });
            if (!NetworkCredentialsManager.Instance.SaveCredentials(creds))
                return Result(DalvoniaErrorCodes.OperationFailed, "Failed saving the credentials");
            NetworkCredentialsManager.Instance.ReloadCredentials();
            return Result(DalvoniaErrorCodes.Success, "");
        }

        private static string RunNowIf(bool runNow)
        {
            // a stopped backup starts anew, as the engine restarts it after its own abort (ReIndexHybridBackup): the stop
            // reset the event vStartBackupNow waits for
            if (runNow && _backupManager.IsBackupInitialized() && _backupManager.GetBackupManagerStatus() == BackupManagerStatus.Aborted)
                _backupManager.vStartBackup();
            else if (runNow && _backupManager.IsBackupInitialized())
                _backupManager.vStartBackupNow();
            return Result(DalvoniaErrorCodes.Success, "");
        }

        private static string ListAnswer(DalvoniaErrorCodes code, string message, string itemsXml)
        {
            return code == DalvoniaErrorCodes.Success ? itemsXml : Result(code, message);
        }

        private static string Result(DalvoniaErrorCodes code, string message)
        {
            return "<root><error_code>" + (int)code + "</error_code><error_message>" + SecurityElement.Escape(message) + "</error_message></root>";
        }
    }
}
