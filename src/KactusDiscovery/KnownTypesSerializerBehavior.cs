using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Gives each operation's serializer the operation's own known types ([ServiceKnownType]), which
    /// Mono's WCF drops for synchronous operations, so an object[] can travel as object.
    /// </summary>
    public class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription operation;

        public KnownTypesSerializerBehavior(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, (knownTypes ?? new Type[0]).Concat(operation.KnownTypes));
        }

        /// <summary>
        /// Replaces the serializer behaviour of every operation of the contract.
        /// </summary>
        public static void Apply(ContractDescription contract)
        {
            foreach (OperationDescription op in contract.Operations)
            {
                op.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                op.Behaviors.Add(new KnownTypesSerializerBehavior(op));
            }
        }
    }
}
