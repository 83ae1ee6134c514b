/*
 * Collects errors together with an overall result code that AddError raises to the greatest code
 * reported; helpers search by code and join all messages as text or HTML.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common
{
    [DataContract(Name = "SEUMResult", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class SEUMResult
    {
        [DataMember(Name = "Result", Order = 1)]
        public SEUMResultCode Result;

        [DataMember(Name = "Errors", Order = 1)]
        public List<SEUMError> Errors = new List<SEUMError>();

        public SEUMResult()
        {
        }

        public SEUMResult(SEUMResultCode Result)
        {
            this.Result = Result;
        }

        public static SEUMResult Success()
        {
            return new SEUMResult(SEUMResultCode.Ok);
        }

        public void AddError(SEUMResultCode result, SEUMCommonErrorCode code, params object[] args)
        {
            SEUMError error = new SEUMError(code, result, args);
            // Enums compare by underlying value, so Result only ever increases; a smaller code
            // still records the error but leaves Result unchanged.
            if (Result < result)
            {
                Result = result;
            }

            Errors.Add(error);
        }

        /// <summary>
        /// Linear scan that stops at the first matching code; an empty list returns false.
        /// </summary>
        public bool HasError(SEUMCommonErrorCode Code)
        {
            {
                foreach (var item in Errors)
                {
                    if (item.code == Code)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Each message is followed by CRLF, so non-empty output ends with a line break; a null or
        /// empty list gives an empty string.
        /// </summary>
        public string GetFullErrorText()
        {
            if (Errors == null)
            {
                return "";
            }

            string text = "";
            for (int i = 0; i < this.Errors.Count; i++)
            {
                text = text + this.Errors[i].message + "\r\n";
            }
            return text;
        }

        /// <summary>
        /// Same concatenation as GetFullErrorText, with &lt;br /&gt; after each message instead of
        /// CRLF.
        /// </summary>
        public string GetFullErrorHtml()
        {
            if (Errors == null)
            {
                return "";
            }

            string html = "";
            for (int i = 0; i < this.Errors.Count; i++)
            {
                html = html + this.Errors[i].message + "<br />";
            }
            return html;
        }
    }
}
