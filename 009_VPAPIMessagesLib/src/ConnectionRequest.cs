/*
 * Carries two strings, Authentication and Local_Id, and joins them into a one-line text form. A
 * null value prints as nothing, because string concatenation treats null as empty.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    public class ConnectionRequest
    {
        public string Authentication {  get; set; }
        public string Local_Id {  get; set; }
 

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ConnectionRequest ");
            sb.Append("Authentication=" + this.Authentication);
            sb.Append(", Local_Id=" + this.Local_Id);
            return sb.ToString();
        }
    
    }    
}
