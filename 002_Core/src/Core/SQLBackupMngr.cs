using System.Data.SqlClient;
//Dalvonia related
using Dalvonia.Logs;
using Dalvonia.DalvoniaFileSystem;
using Dalvonia.BackupEngine;
using Dalvonia.VSSTools;
using Dalvonia.Misc;
using Dalvonia.Online;
using Dalvonia.EncryptionProcessor;
using Dalvonia.CommonTypes;
using Dalvonia.Network ;

namespace Dalvonia.SQLBackupManager
{
	public class ConnectingData
	{
		public string ResultMessage { get; set; }
		public bool IsSucceeded { get; set; }
	}
}
