using common_agent.warn;
using common_agent.wot.attributes;
using common_agent.wot.properties.hubtypes;
using Opc.Ua;
using Opc.Ua.Client;

///<summary>Namespace of the OPCUA agent, containing all logic and configurations.</summary>
namespace opcua_agent
{
    /// <summary>Describes the necessary fields to parse an OPCUA-Server MonitoredNode.<summary>
    public class PropertyNode
    {
        /// <summary>Property name, as defined in the Thing-model.</summary>
        public string Name { get; }

        /// <summary>ThingId for the updated property, as defined in the Thing-model.</summary>
        public ulong ThingId { get; }

        /// <summary>The type of a Property.<summary>
        public DataTypes Type { get; }

        /// <summary>Identifier of a Node, as defined by the OPCUA-Server. Usually a string-encoded GUID.</summary>
        public NodeId NodeId { get; }

        /// <summary>Instantiate a monitoredNode with a valid property.</summary>
        public PropertyNode(Gateway.Property property) {
            // A conversion error or an invalid node identifier aborts construction, so every
            // PropertyNode holds a usable NodeId.
            var (attributes, err) = common_agent.wot.attributes.Attributes.ConvertAttributes<NodeAttributes>(property.Attributes);
            if (err != null) throw err;
            this.NodeId = attributes.GenerateNodeId();
            this.ThingId = property.Id.ThingId;
            this.Name = property.Id.Name;
            this.Type = (DataTypes) property.Type;
        }

        /// <summary>Validate the MonitoredItem to use when registering this node with the OPC-UA server.</summary>
        public MonitoredItem GenerateMonitoredItem(MonitoredItem template)
        {
            // Copies the template so a shared template is not altered. The settings below always
            // override whatever the template had.
            var item = template != null ? new MonitoredItem(template) : new MonitoredItem();
            item.StartNodeId = NodeId;
            item.AttributeId = Opc.Ua.Attributes.Value;
            item.MonitoringMode = MonitoringMode.Reporting;
            // A queue size of 0 lets the server keep only the latest value. DiscardOldest matters
            // only if the server revises the size upward.
            item.QueueSize = 0;
            item.DiscardOldest = true;
            item.DisplayName = Name;
            return item;
        }
    }
}
