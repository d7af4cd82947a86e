using System.Xml;

namespace Dalvonia
{
    public partial class GetRemoteRestoreParams
    {
        /// <summary>The remote restore parameters hold no policy: like the other restore handlers, nothing to compare.</summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
