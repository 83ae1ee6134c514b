/*
 * Creates one shared Log in the static constructor and exposes it to every caller through
 * Instance.
 */
using ValteMex.Logging;

namespace ValteMex.SEUM.Recorder
{
    public class LogHelper
    {
        static Log _instance;

        static LogHelper()
        {
            if (_instance == null)
                _instance = new Log();
        }

        public static Log Instance
        {
            get { return _instance; }
        }
    }
}
