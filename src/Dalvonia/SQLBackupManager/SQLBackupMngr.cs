/*
 * Carries the outcome of a connection attempt as a success flag and a message.
 */
using System.Data.SqlClient;
//Dalvonia related
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
	public class ConnectingData
	{
		public string ResultMessage { get; set; }
		public bool IsSucceeded { get; set; }
	}
}
