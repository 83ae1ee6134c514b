/*
 * Holds the details of a failed page text check: the page HTML, the text looked for and whether it
 * should have been present. The message is built from those values.
 */
namespace ValteMex.SEUM.Common.Exceptions
{
    public class ContentVerificationFailedException : PlayerException
    {
        public string TextToVerify { get; private set; }
        public string PageHTML { get; private set; }
        public bool ShouldContain { get; private set; }
        
        public ContentVerificationFailedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// With shouldContain true and text "Login", the message reads "Page doesn't contain text
        /// 'Login'". With false, it reads "Page contains text 'Login'".
        /// </summary>
        public ContentVerificationFailedException(string pageHtml, string textToVerify, bool shouldContain) :
            base(string.Format("Page {0} text '{1}'",
                               shouldContain ? "doesn't contain" : "contains", 
                               textToVerify))
        {
            PageHTML = pageHtml;
            TextToVerify = textToVerify;
            ShouldContain = shouldContain;
        }
    }
}
