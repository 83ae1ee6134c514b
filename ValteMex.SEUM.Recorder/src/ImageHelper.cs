/*
 * Maps a polling status to its image, either as a numeric index or as a string key. Both methods
 * group the statuses the same way: undefined and thresholds-calculated count as unknown, critical
 * and failed count as failure, and any other value falls back to unknown.
 */
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Recorder
{
    public class ImageHelper
    {
        /// <summary>
        /// Indices run 0 unknown, 1 warning, 2 success and 3 failure, so whatever list is indexed
        /// with them must hold its images in that order.
        /// </summary>
        public static int GetStatusImageIndex(PollingStatus polingStatus)
        {
            switch(polingStatus)
            {
                case PollingStatus.Undefined: //Unknown
                case PollingStatus.Thesholds_Calculated: //Unknown
                    return 0;
                case PollingStatus.Warning: //Warning
                    return 1;
                case PollingStatus.OK://Success
                    return 2;
                case PollingStatus.Critical: //Failure
                case PollingStatus.Failed: //Failure
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the key of the step's image in the tree's image list.
        /// </summary>
        public static string GetStepImageKey(PollingStatus polingStatus)
        {
            switch (polingStatus)
            {
                case PollingStatus.Undefined: //Unknown
                case PollingStatus.Thesholds_Calculated: //Unknown
                    return "step_unknown";
                case PollingStatus.Warning: //Warning
                    return "step_warning";
                case PollingStatus.OK: //Success
                    return "step_OK";
                case PollingStatus.Critical: //Failure
                case PollingStatus.Failed: //Failure
                    return "step_critical";
                default:
                    return "step_unknown";
            }
        }
    }
}
