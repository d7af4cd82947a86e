/*
 * Runs the core backup process, which a UI launches with a socket port and a settings path, and
 * which then takes pause, resume and abort commands over that socket. Main loads global settings
 * and publishes the logger and settings through CoreStaticMembers. It connects the socket client,
 * activates the machine if needed, and starts the backup scheduler. Socket callbacks parse each
 * message into an ActionType and queue it under a lock, then release a semaphore. Main's endless
 * loop waits on that semaphore, dequeues one action and forwards it to the scheduler. A server
 * disconnect stops the backup and exits the process.
 */
using System;
using System.Collections.Generic;

using System.IO;
using JalteTra;
using System.Threading;
using Xceed.FileSystem;
using Dalvonia.FirstRunHandler;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using Dalvonia.BackupManager;
using Dalvonia.Versioning;
using System.Diagnostics;

namespace Dalvonia
{
    static class Program
    {
        /// <summary>
        /// Counts queued actions: one Release per Enqueue, so each WaitOne in Main matches exactly
        /// one Dequeue and the queue is never read empty.
        /// </summary>
        private static Semaphore SocketMessageRecieved;
        private static Queue<ActionType> qIncommingUIEvents;
        public static Logger ologger;
        public static GlobalSettings oSettings;

        private static BackupScheduler oScheduler;

        public static VersioningManager oVersioningManager;
        /// <summary>
        /// args[0] is the socket port and args[1] the settings file path; with fewer than two
        /// arguments, or either one empty, the process returns at once without logging.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 2 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1]))
                return;
            string messageXML = args[1];

            oSettings = new GlobalSettings();
            // A result of -99 means the settings could not be read, and startup fails with the
            // loader's message.
            if (oSettings.nLoadGlobalSettings("MainLog.txt") == -99)
                throw new Exception("Error While Reading Settings Ex Message ::: " + oSettings.ErrorMessage);
            ologger = new JalteTra.Logger("DalvoniaCore", oSettings.logSettings);
            // Published before any other component is built, since other classes log and read
            // settings through CoreStaticMembers.
            CoreStaticMembers.oSettings = oSettings;
            CoreStaticMembers.ologger = ologger;
            oSettings.SettingsFilePath = messageXML;

            ologger.LogToFile("Log Init");
            ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
            ologger.LogToFile("Machine Name: " + Environment.MachineName);
            ologger.LogToFile("Processor Count: " + Environment.ProcessorCount);
            ologger.LogToFile("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            ologger.LogToFile("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

            qIncommingUIEvents = new Queue<ActionType>();
            SocketMessageRecieved = new Semaphore(0, int.MaxValue);
            SocketClient oSocketClient = new SocketClient();
            oSocketClient.ServerMessageRecievedEvent += oSocketClient_ServerMessageRecievedEvent;
            oSocketClient.ServerDisconectedEvent += oSocketClient_ServerDisconectedEvent;
            // Convert.ToInt32 throws if the first argument is not a number.
            oSettings.PortNumber = Convert.ToInt32(args[0]);
            oSocketClient.vConnect(oSettings.PortNumber);

            string sMachineSettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");
            CPUModesHandler oCPUModesHandler = new CPUModesHandler();
            oCPUModesHandler.vIntializeWindowsEventsListiners();

            //activation
            FirstRunHandler.FirstRunHandler oFirstRunHandler = new FirstRunHandler.FirstRunHandler(sMachineSettingsFile);
            oFirstRunHandler.ologger = ologger;
            oFirstRunHandler.sSettingsFilePath = messageXML;
            // This handler only writes the message to the log.
            oFirstRunHandler.SendMessageEvent += delegate(string sMessage)
            {
                ologger.LogToFile("DalvoniaMAC Main --- Trying to send Message to Socket Client ::: " + sMessage, default(LogActionStatus));
                ologger.LogToFile("DalvoniaMAC Main --- Success Sending Message to Socket Client ::: " + sMessage, LogActionStatus.ACTION_SUCCESS);
            };

            // Policy, user info and online settings are loaded only when activation succeeds;
            // otherwise the scheduler starts without them.
            if (oFirstRunHandler.bActivateUserMachine())
            {
                oFirstRunHandler.bGetGroupPolicy();
                oFirstRunHandler.bGetUserInfo();
                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                Settings.GetInstance().LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID,
                    oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord);
            }

            oScheduler = new BackupScheduler();
            // Scheduler events get empty handlers, so progress, status and results are discarded
            // in this host.
            oScheduler.SendMessageEvent += (sMessage) =>
            {
            };
            oScheduler._SendBackupProgress += (oProgressInfo) => { };
            oScheduler._SendUIStatus += (oBackupStatus) => { };
            oScheduler._SendSQLUIStatus += (oBackupStatus) => { };
            oScheduler._actionComplete += (enumErrorCode, msg) => { };
            oScheduler._actionError += (enumErrorCode, msg) => { };

            oScheduler.InitializeAndStartBackup(ScanType.Reset, true);


            while (true)
            {
                SocketMessageRecieved.WaitOne();
                ActionType m_enumActionType;
                lock (qIncommingUIEvents)
                {
                    m_enumActionType = qIncommingUIEvents.Dequeue();
                }
                switch (m_enumActionType)
                {
                    // Start has no effect here, as the backup was already started above.
                    case ActionType.Start:
                        break;

                    case ActionType.Pause:
                        oScheduler.PauseCurrentBackup();
                        break;

                    case ActionType.Resume:
                        oScheduler.ResumeCurrentBackup(false);
                        break;

                    case ActionType.Abort:
                        oScheduler.StopCurrentBackup(false, false);
                        break;

                    default:
                        break;
                }
            }
        }

        static void oSocketClient_ServerDisconectedEvent()
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Socket Server is proberly Disconnected ..... ", LogActionStatus.ACTION_FAIL, LogActionType.ENUM_WARNING_LOG);
            if (oScheduler != null)
                oScheduler.StopCurrentBackup(false, false);

            // Exiting the process also ends Main's endless loop.
            System.Environment.Exit(0);
        }

        static void oSocketClient_ServerMessageRecievedEvent(string sMessage)
        {
            XMLProtocolHandler oXmlProtocolHandler = new XMLProtocolHandler();
            // Messages that fail to parse are dropped without waking the main loop.
            if (oXmlProtocolHandler.bParseXMLProtocolRequestMessage(sMessage))
            {
                lock (qIncommingUIEvents)
                {
                    qIncommingUIEvents.Enqueue(oXmlProtocolHandler.enumReturnedActionType);
                }
                SocketMessageRecieved.Release();
            }
        }
    }
}
