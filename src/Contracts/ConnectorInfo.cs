using System.Collections.Generic;

namespace Contracts.Data
{
    /// <summary>
    /// The connector's configuration, read by name ("Base API URL", "Job Call Size").
    /// </summary>
    public class ConnectorInfo
    {
        public List<ConnectorConfigInfo> configuration { get; set; } = new List<ConnectorConfigInfo>();
    }

    public class ConnectorConfigInfo
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// A test-mode setting of a manual run ("Job Number", "Client Name", "Staff Email").
    /// </summary>
    public class ConnectorManualModeSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
