using System.Text;
using ClubContractsLib;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// Reply to a login. SessionToken is sent back with every later call of the session;
    /// ServiceVersion tells the client which server database and program version it talks to.
    /// </summary>
    public class LoginResponse
    {
        public string SessionToken {  get; set; }
        public ServiceVersion ServiceVersion {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("LoginResponse ");
            sb.Append(ServiceVersion == null ? "ServiceVersion=null" : ServiceVersion.ToString());
            return sb.ToString();
        }
    }
}
