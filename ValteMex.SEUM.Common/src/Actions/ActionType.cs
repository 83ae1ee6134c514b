/*
 * Names each kind of recorded action. Members take implicit values in order from zero, so Dummy is
 * 0 and Screenshot is 18.
 */
namespace ValteMex.SEUM.Common.Actions
{
    public enum ActionType
    {
        Dummy,
        Navigate,
        Click,
        DoubleClick,
        MouseDown,
        MouseUp,
        MouseOver,
        TextWrite,
        TextDelete,
        KeyPress,
        Checkbox,
        SelectList,
        HandleDialog,
        VerifyContent,
        Authenticate,
        FileDownload,
        CloseWindow,
        FileUpload,
        Screenshot
    }
}
