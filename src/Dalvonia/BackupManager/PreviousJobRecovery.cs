/*
 * Removes leftover *._GSxml files from the dedup temp folder and returns the paths it found.
 */
using System;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using Dalvonia.BackupManager;
using LanreNor;
using System.Security.Cryptography;
using Dalvonia.DataXMlHandler;


namespace Dalvonia.BackupManager
{
    class PreviousJobRecovery
    {
        public PreviousJobRecovery()
        {

        }

        /// <summary>
        /// Every match is deleted, and failed deletions are ignored, so the returned paths may
        /// include files still on disk. The out arrays get one slot per match, but their elements
        /// keep default values. If listing the folder throws, null comes back and the out arrays
        /// stay null.
        /// </summary>
        public string[] sArrCheckForPendingCheckDeDupGSXML(out string[] sArrFilesNames, out DalvoniaErrorCodes[] enumArrErrorCodes)
        {
            string[] sFilesName = null;
            sArrFilesNames = null;
            enumArrErrorCodes = null;
            try
            {
                sFilesName = Directory.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath, "*._GSxml");
                sArrFilesNames = new string[sFilesName.Length];
                enumArrErrorCodes = new DalvoniaErrorCodes[sFilesName.Length];


                for (int i = 0; i < sFilesName.Length; i++)
                {


                    try
                    {
                        System.IO.File.Delete(sFilesName[i]);
                    }
                    catch (Exception ex) { }
                }
                return sFilesName;
            }
            catch (Exception ex)
            {
                return sFilesName;
            }
        }

    }
}
