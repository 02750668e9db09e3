using System;

namespace TALDEZA.LanteTro.APIModel
{
    /// <summary>
    /// Describes a core in the Enterprise API
    /// </summary>
    public class EnterpriseCore
    {
        /// <summary>
        /// Nested payload; the flat properties below read and write through it. While it is null
        /// they return null or their defaults, and a flat setter creates it.
        /// </summary>
        public Data data { get; set; }
        public MetaData meta { get; set; }

        // Delegated properties to support flat json
        public string accessMode { get => data?.accessMode; set { (data = data ?? new Data()).accessMode = value; } }
        public string firmware { get => data?.firmware; set { (data = data ?? new Data()).firmware = value; } }
        public string id { get => data?.id; set { (data = data ?? new Data()).id = value; } }
        public string model { get => data?.model; set { (data = data ?? new Data()).model = value; } }
        public string modelNumber { get => data?.modelNumber; set { (data = data ?? new Data()).modelNumber = value; } }
        public string name { get => data?.name; set { (data = data ?? new Data()).name = value; } }
        public Redundancy redundancy { get => data?.redundancy; set { (data = data ?? new Data()).redundancy = value; } }
        public string serial { get => data?.serial; set { (data = data ?? new Data()).serial = value; } }
        public Design design { get => data?.design; set { (data = data ?? new Data()).design = value; } }
        public System system { get => data?.system; set { (data = data ?? new Data()).system = value; } }
        public Status status { get => data?.status; set { (data = data ?? new Data()).status = value; } }
        /// <summary>
        /// A missing data reads as offline (true), not as the bool default false.
        /// </summary>
        public bool offline { get => data?.offline ?? true; set { (data = data ?? new Data()).offline = value; } }
        public object uptime { get => data?.uptime; set { (data = data ?? new Data()).uptime = value; } }
        public Site site { get => data?.site; set { (data = data ?? new Data()).site = value; } }
        public Organization organization { get => data?.organization; set { (data = data ?? new Data()).organization = value; } }
        /// <summary>
        /// meta.access is dereferenced without a null check; MetaData creates an Access by default,
        /// but an explicit null access would throw here. A missing meta reads as purchased,
        /// permitted and supported (true).
        /// </summary>
        public bool purchased { get => meta?.access.purchased ?? true; set { if (meta != null) meta.access.purchased = value; } }
        public bool permitted { get => meta?.access.permitted ?? true; set { if (meta != null) meta.access.permitted = value; } }
        public bool supported { get => meta?.access.supported ?? true; set { if (meta != null) meta.access.supported = value; } }
    }

    public class Data
    {
        public string accessMode { get; set; }
        public string firmware { get; set; }
        public string id { get; set; }
        public string model { get; set; }
        public string modelNumber { get; set; }
        public string name { get; set; }
        public Redundancy redundancy { get; set; }
        public string serial { get; set; }
        public Design design { get; set; }
        public Status status { get; set; }
        public bool offline { get; set; }
        public object uptime { get; set; }
        public Site site { get; set; }
        public Organization organization { get; set; }
        public System system { get; set; }
    }

    public class MetaData
    {
        /// <summary>
        /// Created up front so the delegating properties on EnterpriseCore can write access flags
        /// without allocating it.
        /// </summary>
        public Access access { get; set; } = new Access();
    }

    public class Access
    {
        public bool purchased { get; set; }
        public bool permitted { get; set; }
        public bool supported { get; set; }
    }

    /// <summary>
    /// Wraps a design status reply: a result string plus the status detail.
    /// </summary>
    public class DesignStatusResult
    {
        public string result { get; set; }
        public DesignStatus status { get; set; }
    }
    public class DesignStatus
    {
        public string code { get; set; }                        // The status code - One of: none|running|idle
        public string prettyName { get; set; }                  // The status code name - One of: "none", "running", "redundancy only", "idle"
        public string progress { get; set; }                    // The progress of loaded design
        public string reason { get; set; }                      // A human-friendly reason string
        public int stateId { get; set; }                        // A state ID 
        /// <summary>
        /// Seconds, held as long; for example 90061 is one day, one hour, one minute and one
        /// second.
        /// </summary>
        public long uptime { get; set; }                        // The uptime in seconds of the currently loaded design
    }

    public class Design
    {
        public string code { get; set; }
        public string name { get; set; }
    }
    /// <summary>
    /// This name hides System in this namespace, so code here that needs the framework namespace
    /// must write global::System.
    /// </summary>
    public class System
    {
        public int id { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public SystemStatus status { get; set; }
        public Revision revision { get; set; }
    }
    public class SystemStatus
    {
        public int code { get; set; }
        public string name { get; set; }
        public string message { get; set; }
        public Details details { get; set; }
    }
    public class Revision
    {
        public int id { get; set; }
        public string code { get; set; }        // Project Code
        public string version { get; set; }     // SemVer data
        public DateTime created { get; set; }   // Created datetime
        public DateTime updated { get; set; }   // Updated datetime
        public Design design { get; set; }
    }
    /// <summary>
    /// Per-status item counts; their sum is the number of items counted in the system.
    /// </summary>
    public class Items
    {
        public int fault { get; set; }          // Number of items in the system with a fault
        public int normal { get; set; }         // Number of items in the system with a normal status
        public int unknown { get; set; }        // Number of items in the system with an unknown status
        public int warning { get; set; }        // Number of items in the system with a warning status
    }
    public class Details
    {
        public Items items { get; set; }
    }

    public class EnterpriseSystem
    {
        public string code { get; set; }
        public Design design { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        public Status status { get; set; }
    }

    public class Site
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class Organization
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class ControlConnectionUrl
    {
        public string url { get; set; }
    }
}
