/*
 * One error carrying a code, a result code and a message formatted at construction from the static
 * Messages resources under "strErr" plus the code's enum name.
 */
using System.Runtime.Serialization;
using System.Resources;

namespace ValteMex.SEUM.Common
{
    [DataContract(Name = "SEUMError", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class SEUMError
    {
        /// <summary>
        /// Must be assigned before the formatting constructor runs, or that constructor throws
        /// NullReferenceException.
        /// </summary>
        public static ResourceManager Messages;

        [DataMember(Name = "Result", Order = 1)]
        public SEUMResultCode result;

        [DataMember(Name = "ErrorCode", Order = 1)]
        public SEUMCommonErrorCode code;

        [DataMember(Name = "Message", Order = 1)]
        public string message;

        public SEUMError()
        {
        }

        public SEUMError(SEUMCommonErrorCode code, SEUMResultCode result, params object[] args)
        {
            this.code = code;
            this.result = result;
            string messageFormat = Messages.GetString("strErr" + code.ToString());
            this.message = string.Format(messageFormat, args);
        }
    }
}
