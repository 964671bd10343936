/*
 * Carries the reply to a general request: a session token, a success switch, one numeric result
 * and one string result, with a one-line text form of them.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using VPEnumsLib;

namespace VPAPIMessagesLib
{
    public class GeneralResponse
    {
        /// <summary>
        /// This property is private, so only code inside this class can set or read it; ToString
        /// includes it in the summary.
        /// </summary>
        private GeneralRequest.RequestTypes RequestType {  get; set; }
        public string SessionToken {  get; set; }
        public bool Success {  get; set; }
        public long NumericValue {  get; set; }
        /// <summary>
        /// Starts as an empty string, so a new response reports StringValue as "" until a caller
        /// assigns something else.
        /// </summary>
        public string StringValue {  get; set; } = string.Empty;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GeneralResponse ");
            sb.Append(string.Format("RequestType={0}", RequestType));
            sb.Append(", SessionToken=" + this.SessionToken);
            sb.Append(string.Format(", Success={0}", Success));
            sb.Append(string.Format(", NumericValue={0:n0}", NumericValue));
            sb.Append(", StringValue=" + this.StringValue);
 
            return sb.ToString();
        }

    }    
}
