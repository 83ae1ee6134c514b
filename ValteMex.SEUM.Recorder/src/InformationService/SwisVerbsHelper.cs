/*
 * Calls a named verb on an entity through the proxy, marshalling each argument with
 * ProxyMarshalHelper and, for the generic overload, deserializing the result as T.
 */
using ValteMex.InformationService.Contract2;
using System.Xml.XPath;

namespace ValteMex.SEUM.Recorder.InformationService
{
	public class SwisVerbsHelper
	{
		public static T Invoke<T>(InfoServiceProxy proxy, string swisEntity, string verbName, params object[] parameters)
		{
			T returnValue;
			using (ProxyMarshalHelper proxyMarshalHelper = new ProxyMarshalHelper())
			{
				proxyMarshalHelper.ArgsStart();
				foreach (var parameter in parameters)
				{
					// Each argument's runtime type, not its declared type, chooses the data
					// contract.
					proxyMarshalHelper.ArgsAdd(parameter.GetType(), parameter);
				}

				// ArgsEnd builds the argument elements before the proxy call; a null reply element
				// converts to null.
				returnValue = (T)proxyMarshalHelper.RetConvert(typeof(T), proxy.Invoke(swisEntity, verbName, proxyMarshalHelper.ArgsEnd()));
			}

			return returnValue;
		}

		public static void Invoke(InfoServiceProxy proxy, string swisEntity, string verbName, params object[] parameters)
		{
			using (ProxyMarshalHelper proxyMarshalHelper = new ProxyMarshalHelper())
			{
				proxyMarshalHelper.ArgsStart();
				foreach (var parameter in parameters)
				{
					proxyMarshalHelper.ArgsAdd(parameter.GetType(), parameter);
				}

				// Marshals the arguments the same way, but ignores the reply.
				proxy.Invoke(swisEntity, verbName, proxyMarshalHelper.ArgsEnd());
			}

		}
	}
}
