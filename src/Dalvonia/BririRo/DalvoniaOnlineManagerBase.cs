/*
 * Declares the online action and file status enums and a small network info record.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using LanreNor;
using JalteTra;

namespace BririRo
{
    public enum OnlineAction
    {
        settings, Upload, Download, Delete, ListFiles, Abort, Resume, Pause, CreateUser, MetaFunction, CheckDeDuplication, RemoteSync, DownloadFromLink,
        /// <summary>
        /// These aliases share their targets' values, so Backup equals Upload, and ToString may
        /// return either name.
        /// </summary>
        Backup = Upload, metafunction = MetaFunction
    }

    public enum OnlineFileStatus
    {
        Processing, inQueue, Pending, ToBackup = Pending
    }

    #region Network Infomation

    public struct NetworkInfo
    {
        public string MAC;
        public Int64 SPDBYTES;
        public DateTime LastReset;
    }
    #endregion
}
