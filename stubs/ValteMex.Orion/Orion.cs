// Stand-in for the maker's ValteMex.Orion.Common and ValteMex.Orion.Core.Common libraries, which
// can't be had: only the members the project calls. SqlHelper reads the monitoring server's
// database through the connection string "OrionDatabase" of the application's configuration.
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace ValteMex.Orion.Common
{
    [Serializable]
    public class SWException : Exception
    {
        public SWException() { }
        public SWException(string message) : base(message) { }
        public SWException(string message, Exception innerException) : base(message, innerException) { }
        protected SWException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public static class SqlHelper
    {
        public const string ConnectionStringName = "OrionDatabase";

        public static SqlCommand GetTextCommand(string sql)
        {
            return new SqlCommand(sql) { CommandType = CommandType.Text };
        }

        /// <summary>Opens a connection for the command; the connection closes with the reader.</summary>
        public static IDataReader ExecuteReader(SqlCommand command)
        {
            var setting = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (setting == null)
                throw new ConfigurationErrorsException("Connection string '" + ConnectionStringName + "' is not configured.");
            command.Connection = new SqlConnection(setting.ConnectionString);
            command.Connection.Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }

    public static class DatabaseFunctions
    {
        public static int GetInt32(IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? 0 : Convert.ToInt32(record.GetValue(ordinal));
        }

        public static int GetInt32(IDataRecord record, string name)
        {
            return GetInt32(record, record.GetOrdinal(name));
        }

        public static string GetString(IDataRecord record, string name)
        {
            int ordinal = record.GetOrdinal(name);
            return record.IsDBNull(ordinal) ? null : Convert.ToString(record.GetValue(ordinal));
        }
    }

    /// <summary>Makes a WCF operation serialize its messages with the NetDataContractSerializer.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NetDataContractFormatAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) { }

        public void ApplyClientBehavior(OperationDescription description, System.ServiceModel.Dispatcher.ClientOperation proxy)
        {
            var copy = MonoDescription(description);
            if (copy != null)
                ((IOperationBehavior)copy.Behaviors.Find<DataContractSerializerOperationBehavior>()).ApplyClientBehavior(copy, proxy);
            UseNetDataContractSerializer(description);
        }

        public void ApplyDispatchBehavior(OperationDescription description, System.ServiceModel.Dispatcher.DispatchOperation dispatch)
        {
            var copy = MonoDescription(description);
            if (copy != null)
                ((IOperationBehavior)copy.Behaviors.Find<DataContractSerializerOperationBehavior>()).ApplyDispatchBehavior(copy, dispatch);
            UseNetDataContractSerializer(description);
        }

        public void Validate(OperationDescription description) { }

        // Mono describes an operation without a DataContractSerializerOperationBehavior, and its
        // formatter takes the serializer from the behaviours of the description it is built from,
        // which can't change while they are being applied: there the formatter is built from a copy
        // of the description that carries the NetDataContractSerializer. Null elsewhere.
        private static OperationDescription MonoDescription(OperationDescription description)
        {
            if (description.Behaviors.Find<DataContractSerializerOperationBehavior>() != null)
                return null;
            var copy = new OperationDescription(description.Name, description.DeclaringContract)
            {
                SyncMethod = description.SyncMethod, BeginMethod = description.BeginMethod, EndMethod = description.EndMethod
            };
            foreach (var message in description.Messages)
                copy.Messages.Add(message);
            copy.Behaviors.Add(new NetDataContractOperationBehavior(copy));
            return copy;
        }

        private static void UseNetDataContractSerializer(OperationDescription description)
        {
            var behavior = description.Behaviors.Find<DataContractSerializerOperationBehavior>();
            if (behavior == null)
                return;
            int index = description.Behaviors.IndexOf(behavior);
            description.Behaviors.Remove(behavior);
            description.Behaviors.Insert(index, new NetDataContractOperationBehavior(description)
            {
                MaxItemsInObjectGraph = behavior.MaxItemsInObjectGraph,
                IgnoreExtensionDataObject = behavior.IgnoreExtensionDataObject
            });
        }

        private sealed class NetDataContractOperationBehavior : DataContractSerializerOperationBehavior
        {
            public NetDataContractOperationBehavior(OperationDescription operation) : base(operation) { }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, System.Collections.Generic.IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, System.Collections.Generic.IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns);
            }
        }
    }
}

namespace ValteMex.Orion.Core.Common
{
    public static class MessageUtilities
    {
        /// <summary>Closes a WCF object, aborting it when it is faulted or the close fails.</summary>
        public static void ShutdownCommunicationObject(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
                return;
            try
            {
                if (communicationObject.State == CommunicationState.Faulted)
                    communicationObject.Abort();
                else
                    communicationObject.Close();
            }
            catch (Exception)
            {
                communicationObject.Abort();
            }
        }

        /// <summary>The password the business layer of the given host expects, from the application settings.</summary>
        public static string GetPassword(string host)
        {
            return ConfigurationManager.AppSettings["OrionPassword:" + host] ?? string.Empty;
        }
    }
}
