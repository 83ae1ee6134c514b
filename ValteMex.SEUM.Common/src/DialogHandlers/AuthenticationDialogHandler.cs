/*
 * Settings for answering an authentication dialog: the first constructor supplies credentials, the
 * second only the cancel flag, and whatever is not set stays at its default of null or false.
 */
namespace ValteMex.SEUM.Common.DialogHandlers
{
    public class AuthenticationDialogHandler
    {
        public AuthenticationDialogHandler(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public AuthenticationDialogHandler(bool cancel)
        {
            Cancel = cancel;
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public bool Cancel { get; set; }
    }
}
