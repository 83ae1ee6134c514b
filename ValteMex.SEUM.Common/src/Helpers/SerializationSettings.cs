namespace ValteMex.SEUM.Common.Helpers
{
    /// <summary>
    /// Options for writing results: OmitTextInput leaves the typed text out.
    /// </summary>
    public class SerializationSettings
    {
        public bool OmitTextInput { get; set; }
    }
}
