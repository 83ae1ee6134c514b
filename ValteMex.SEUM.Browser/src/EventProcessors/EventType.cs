namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// The element events the input processor records; HTMLClick is the DOM click event.
    /// </summary>
    internal enum EventType
    {
        Click,
        DoubleClick,
        MouseOver,
        MouseDown,
        MouseUp,
        HTMLClick
    }
}
