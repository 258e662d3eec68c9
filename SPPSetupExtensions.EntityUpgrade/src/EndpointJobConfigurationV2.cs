/*
 * Job configuration deserialized from XML by MakeJobConfiguration, which can replace the ConfigId
 * it read with a new random Guid.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Cyleno.MBP.EntityImpl.Vaw.Config
{
    public class EndpointJobConfigurationV2
    {
        public Guid ConfigId { get; set; }

        public Guid GetConfigId()
        {
            return ConfigId;
        }

        public static EndpointJobConfigurationV2 MakeJobConfiguration(string xml, bool generateConfigId)
        {
            EndpointJobConfigurationV2 configuration;

            using (var reader = new StringReader(xml))
            {
                // XmlSerializer expects the root element EndpointJobConfigurationV2 and throws
                // InvalidOperationException on any other root or on malformed XML; it skips
                // elements it does not know.
                configuration = (EndpointJobConfigurationV2)new XmlSerializer(typeof(EndpointJobConfigurationV2)).Deserialize(reader);
            }

            if (generateConfigId)
            {
                configuration.ConfigId = Guid.NewGuid();
            }

            return configuration;
        }
    }
}
