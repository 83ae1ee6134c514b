namespace ValteMex.SEUM.Common.DialogHandlers
{
    /// <summary>
    /// Answers a message box (alert, confirm) with the given result, such as IDOK or IDCANCEL.
    /// </summary>
    public class GeneralDialogHandler
    {
        public GeneralDialogHandler(int result)
        {
            Result = result;
        }

        public int Result { get; set; }
    }
}
