/*
 * Lists kinds of page elements. Area is pinned to 0 and each later member counts up by one, so
 * Option is 24.
 */
namespace ValteMex.SEUM.Common.Element
{
    public enum ElementType
    {
        Area = 0,
        Body,
        Button,
        Checkbox,
        Div,
        FileUploadField,
        Form,
        Frame,
        Image,
        Label,
        Link,
        ListItem,
        Paragraph,
        RadioButton,
        SelectList,
        Span,
        Table,
        TableBody,
        TableRow,
        TableCell,
        TextField,
        PasswordField,
        /// <summary>
        /// Unknown is 22, so a default or uninitialised ElementType is Area, not Unknown.
        /// </summary>
        Unknown,
        Any,
        Option
    }
}
