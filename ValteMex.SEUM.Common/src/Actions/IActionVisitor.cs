/*
 * Declares one Visit overload for each concrete action class, and the compiler picks the overload
 * from the argument's static type. Any class implementing this interface must implement every
 * overload, so adding an action class here means updating every visitor.
 */
namespace ValteMex.SEUM.Common.Actions
{
    public interface IActionVisitor
    {
        void Visit(ActionNavigate action);

        void Visit(ActionClick action);

        void Visit(ActionDoubleClick action);

        void Visit(ActionMouseDown action);

        void Visit(ActionMouseUp action);

        void Visit(ActionMouseOver action);

        void Visit(ActionTextWrite action);

        void Visit(ActionTextDelete action);

        void Visit(ActionKeyPress action);

        void Visit(ActionCheckbox action);

        void Visit(ActionSelectList action);

        void Visit(ActionDummy action);

        void Visit(ActionVerifyContent action);

        void Visit(ActionAuthenticate action);

        void Visit(ActionFileDownload action);

        void Visit(ActionCloseWindow action);

        void Visit(ActionHandleDialog action);

        void Visit(ActionFileUpload action);
    }
}
