using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalvonia.SQLBackupManager
{
    /// <summary>
    /// The SQL Server instances installed on this machine (as the SQL Server setup registers them).
    /// </summary>
    public class SQLEnumerate
    {
        public List<string> findLocalServers()
        {
            List<string> servers = new List<string>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                if (key == null)
                    return servers;
                foreach (string instance in key.GetValueNames())
                {
                    servers.Add(instance == "MSSQLSERVER" ? System.Environment.MachineName : System.Environment.MachineName + "\\" + instance);
                }
            }
            return servers;
        }
    }
}
