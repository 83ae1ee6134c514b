/*
 * Reports whether tracing applies to a recording or to the recorder, and starts or stops a trace
 * using a directory and proxy port.
 */
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.Fiddler
{
	public interface IFiddlerLogger
	{
		bool IsLoggingEnabledForRecording(Recording recording);
		bool IsLoggingEnabledForRecorder();

		void StartTrace(string traceDirectory, int proxyPort);
		void StartTrace(string traceDirectory, int proxyPort, Recording recording);

		void StopTrace();
	}
}
