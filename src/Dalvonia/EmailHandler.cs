using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Dalvonia
{
    public class GEmailHandler
    {
        private List<EmailPathInfo> _aEmailPaths;

        public List<EmailPathInfo> GetEmailRules()
        {
            _aEmailPaths = new List<EmailPathInfo>();

            WindowsLiveHandler wEmailHandler = new WindowsLiveHandler();
            OutlookHandler oEmailHandler = new OutlookHandler();
            OEHandler oeEmailHnadler = new OEHandler();

            List<EmailPathInfo> wlRules = wEmailHandler.GetWindowsLiveRules();
            List<EmailPathInfo> oRules = oEmailHandler.GetOutlookRules();

            if (wlRules.Count > 0)
                _aEmailPaths.AddRange(wlRules);

            if (oRules.Count > 0)
                _aEmailPaths.AddRange(oRules);


            if (Environment.OSVersion.Version.Major < 6)
            {
                List<EmailPathInfo> oeRules = oeEmailHnadler.GetOutlookExpressRules();
                if (oeRules.Count > 0)
                    _aEmailPaths.AddRange(oeRules);
            }


            return _aEmailPaths;
        }

    }

}
