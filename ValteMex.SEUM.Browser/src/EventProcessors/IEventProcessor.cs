using System;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// A part of the browser that turns the control's events into recorded actions; it hooks the
    /// control's events in RegisterEvents and unhooks them in UnregisterEvents.
    /// </summary>
    internal interface IEventProcessor
    {
        event EventHandler<EventArgs<ActionBase>> ActionPerformed;

        void RegisterEvents();

        void UnregisterEvents();

        void ReregisterEvents();
    }
}
