/*
 * Carries a typed request with a session token, a hosting region, one numeric argument and one
 * string argument, and prints every field in a one-line text form.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using VPEnumsLib;

namespace VPAPIMessagesLib
{
    public class GeneralRequest
    {
        /// <summary>
        /// None is the first member, so a new request whose RequestType is never set reads as None.
        /// </summary>
        public enum RequestTypes { None, ValidateBillingOrgId }

        public RequestTypes RequestType {  get; set; }
        public string SessionToken {  get; set; }
        public VPEnums.HostingRegions HostingRegionId {  get; set; }
        public long NumericValue {  get; set; }
        /// <summary>
        /// Starts as an empty string, so readers of a new request see "" rather than null.
        /// </summary>
        public string StringValue {  get; set; } = string.Empty;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GeneralRequest ");
            sb.Append(string.Format("RequestType={0}", RequestType));
            sb.Append(", SessionToken=" + this.SessionToken);
            sb.Append(string.Format(", HostingRegionId={0}", HostingRegionId));
            // n0 groups thousands by the current culture, so 1234567 prints as "1,234,567" under
            // an English culture.
            sb.Append(string.Format(", NumericValue={0:n0}", NumericValue));
            sb.Append(", StringValue=" + this.StringValue);
 
            return sb.ToString();
        }

    }    
}
