/*
 * Renames the root element of a job configuration XML to EndpointJobConfigurationV2 so it can be
 * read as that type, and logs each template it changes.
 */
using System.Xml.Linq;
using SPPSetupExtensions.EntityUpgrade;

namespace Cyleno.MBP.Utilities.Serialization
{
    public class JobConfigurationXmlConvertor
    {
        private const string RootName = "EndpointJobConfigurationV2";

        private readonly string _xml;
        private readonly string _templateName;
        private readonly LogAcceptor _log;

        public JobConfigurationXmlConvertor(string xml, string templateName, LogAcceptor log)
        {
            _xml = xml;
            _templateName = templateName;
            _log = log;
        }

        public string Convert()
        {
            // Malformed XML throws XmlException here, before anything is logged.
            XDocument document = XDocument.Parse(_xml);

            if (document.Root.Name == RootName)
            {
                // Input that is already converted comes back unchanged, not reformatted.
                return _xml;
            }

            _log.Write("Convert job configuration of template " + _templateName + " from " + document.Root.Name);
            // Only the root is renamed; its children and attributes stay as they are.
            document.Root.Name = RootName;
            return document.ToString();
        }
    }
}
