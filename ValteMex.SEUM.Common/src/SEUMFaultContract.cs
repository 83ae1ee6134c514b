/*
 * Builds WCF fault details from an exception: message, stack trace and a fault type, carried as
 * data-contract members so they cross the service boundary. NewFaultException fills a new contract
 * and logs the exception under the calling method's name. It then wraps the contract in a
 * FaultException whose reason names that method.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common
{
	[DataContract(Name = "SEUMFaultContract", Namespace = "http://schemas.example/2008/SEUM")]
	public class SEUMFaultContract
	{
		/// <summary>
		/// With equal Order values, DataContractSerializer orders these members alphabetically by
		/// name.
		/// </summary>
		[DataMember(Name = "Message", Order = 1)]
		private string _message = null;

		[DataMember(Name = "FaultType", Order = 1)]
		private SEUMFaultType _faultType;

		[DataMember(Name = "StackTrace", Order = 1)]
		private string _stackTrace = null;

	    public string Message
	    {
	        get { return _message; }
	    }

	    public SEUMFaultType FaultType
	    {
	        get { return _faultType; }
	        set { _faultType = value; }
	    }

	    public string StackTrace
	    {
	        get { return _stackTrace; }
	    }

	    public virtual void SetFaultDetails(Exception ex)
		{
			SetExceptionInfo(SEUMFaultType.Unknown, ex);
		}

		private void SetExceptionInfo(SEUMFaultType faultType, Exception ex)
		{
			_faultType = faultType;
			_message = ex.Message;
			_stackTrace = ex.StackTrace;
		}

		public static FaultException<SEUMFaultContract> NewFaultException(Exception ex, SEUMFaultType faultType)
		{
			if (ex == null)
				throw new ArgumentNullException("Exception");

			// When exceptions occure on SE, they are transfered by FaultException class, 
			// so we need use an inner exception for logging
			Exception exOriginal = ex;
			// A SEUMServiceException that has an inner exception is replaced by that inner
			// exception for both the fault details and the log.
			if ((ex is SEUMServiceException) && ex.InnerException != null)
				exOriginal = ex.InnerException;

			// Frame 1 is the method that called NewFaultException; its name goes into the log line
			// and the fault reason.
			var stackFrame = new StackFrame(1);
			var methodName = stackFrame.GetMethod().Name;

			var faultContract = new SEUMFaultContract();
			var faultContractType = faultContract.GetType();
			faultContractType.InvokeMember("SetFaultDetails", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Instance, null, faultContract, new object[] { exOriginal });
			// Set after SetFaultDetails because the base SetFaultDetails always writes Unknown.
			faultContract.FaultType = faultType;

			// log the exception locally
		    _log.Error("Exception caught in method " + methodName, exOriginal);
            		
			return new FaultException<SEUMFaultContract>(faultContract,
				new System.ServiceModel.FaultReason(methodName + " failed, check fault information."));
		}

        private static readonly Log _log = new Log();
    }
}
