/*
 * Three archive levels, valued in declaration order: Detail 0, Hourly 1, Daily 2.
 */
namespace ValteMex.SEUM.Common.Models
{
    public enum RecordArchiveType
    {
        Detail,
        Hourly,
        Daily
    }
}
