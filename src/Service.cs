/*
 * Holds one discovered device: a name, an advertisement type, a device type, an optional reflect
 * id, a server state and a string-to-string text record. Most properties read the text record
 * through GetTextRecord, which takes a lock, choosing key names by AdType and parsing text into
 * typed values with fixed fallbacks (false, -1 or null). UniqueKey, Equals and GetHashCode define
 * identity for change detection: the key compares without regard to case, while equality also
 * needs the same State and an identical text record. SystemName and LastUpdated can be set
 * directly, and a set value takes precedence over the text record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TALDEZA.LanteTro;
using TALDEZA.Common.Enums;

namespace TALDEZA.LanteTro {
    public class Service {
        private readonly AdvertisementType _AdType;
        private readonly DeviceType _DeviceType;
        private ControlServer.ServerState _State;
        private DateTime? _lastUpdated = null;

        public AdvertisementType AdType { get { return _AdType; } }
        public DeviceType DeviceType { get { return _DeviceType; } }
        public string ReflectId { get; private set; }

        /// <summary>
        /// Only GetTextRecord takes this lock; setting TextRecord and enumerating it elsewhere do
        /// not.
        /// </summary>
        private readonly Object _Lock = new Object();

        private string _systemName = string.Empty;
        /// <summary>
        /// A null name or reflectId becomes "", so both parts of UniqueKey are always non-null.
        /// </summary>
        public Service(string name, AdvertisementType adType, DeviceType deviceType, string reflectId = "") {
            Name = name ?? "";
            _AdType = adType;
            _DeviceType = deviceType;
            ReflectId = reflectId ?? "";
        }

        public override string ToString() {
            StringBuilder ret = new StringBuilder();
            // Every line, including the last text record entry, ends in "\n".
            ret.AppendFormat("LanviNix Service '{0}'\n", Name);
            ret.Append("  Ip Addresses :");
            foreach (string ip in Ips) {
                ret.AppendFormat(" {0}", ip);
            }
            ret.Append("\n");
            // This is evil, but it gets around us not having to write something for every pseudo record
            if (TextRecord != null) {
                foreach (KeyValuePair<string, string> kvp in TextRecord) {
                    ret.AppendFormat("  {0} = {1}\n", kvp.Key, kvp.Value);
                }
            }
            // Drops the final newline; the Ips line always appends one, so the builder is never
            // empty here.
            ret.Remove(ret.Length - 1, 1);

            return ret.ToString();
        }

        // Required for change detection
        public string UniqueKey {
            // Example: Name "Core-A" with ReflectId "42" gives "core-a|42"; with no ReflectId it
            // gives "core-a|".
            get { return string.Format("{0}|{1}", Name?.ToLowerInvariant() ?? "", ReflectId ?? ""); }
        }

        public string Name { get; }
        public Dictionary<string, string> TextRecord { get; set; }

        public string GetTextRecord(string key) {
            lock (_Lock) {
                string value = null;
                // A missing key, or a null TextRecord, gives null.
                TextRecord?.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only values are skipped.
        /// </summary>
        private void AddNotNull(List<string> strings, string value) {
            if (!String.IsNullOrWhiteSpace(value)) {
                strings.Add(value);
            }
        }

        /// <summary>
        /// Builds a new list on each call; Reflect has no case here, so a Reflect service, like
        /// QdpShadow, yields an empty list.
        /// </summary>
        public List<string> Ips {
            get {
                List<string> ret = new List<string>();
                switch (AdType) {
                    case AdvertisementType.Mdns:
                        AddNotNull(ret, GetTextRecord("IP_A"));
                        AddNotNull(ret, GetTextRecord("IP_B"));
                        break;
                    case AdvertisementType.Qdp:
                        AddNotNull(ret, GetTextRecord("lan_a_ip"));
                        AddNotNull(ret, GetTextRecord("lan_b_ip"));
                        AddNotNull(ret, GetTextRecord("aux_a_ip"));
                        AddNotNull(ret, GetTextRecord("aux_b_ip"));
                        break;
                    case AdvertisementType.QdpShadow:
                        break;
                    case AdvertisementType.WSD:
                        AddNotNull(ret, GetTextRecord("ip"));
                        break;
                }

                return ret;
            }
        }

        /// <summary>
        /// Reflect and Qdp share the "design_pretty" key that the Reflect browser writes; other
        /// types give null.
        /// </summary>
        public string DesignName {
            get {
                switch (AdType) {
                    case AdvertisementType.Mdns:
                        return GetTextRecord("dsgnprty");
                    case AdvertisementType.Qdp:
                    case AdvertisementType.Reflect:
                        return GetTextRecord("design_pretty");
                }

                return null;
            }
        }

        /// <summary>
        /// Only Mdns reads a separate record; every other type, Reflect included, returns Name.
        /// </summary>
        public string HostName {
            get {
                switch (AdType) {
                    case AdvertisementType.Mdns:
                        return GetTextRecord("hostname");
                    default:
                        return Name;
                }
            }
        }

        /// <summary>
        /// True only for the exact text "1"; a missing key gives false.
        /// </summary>
        public bool IsPrimary { get { return GetTextRecord("primary") == "1"; } }

        public string CompileId {
            get {
                switch (AdType) {
                    case AdvertisementType.Mdns:
                        return GetTextRecord("dsgncode");
                    case AdvertisementType.Qdp:
                    case AdvertisementType.Reflect:
                        return GetTextRecord("design_code");
                    case AdvertisementType.QdpShadow:
                    case AdvertisementType.WSD:
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Reads "role", not "redundancy_role", so it is null for Reflect services.
        /// </summary>
        public string Role { get { return GetTextRecord("role"); } }
        /// <summary>
        /// A missing, empty or unrecognised text gives null.
        /// </summary>
        public RedundancyRole? RedundancyRole { get {
                RedundancyRole redundancyRole;
                if (Enum.TryParse<RedundancyRole>(GetTextRecord("redundancy_role"), out redundancyRole))
                    return redundancyRole;
                else
                    return null;
            }
        }
        public RedundancyState? RedundancyState {
            get {
                RedundancyState redundancyState;
                if (Enum.TryParse<RedundancyState>(GetTextRecord("redundancy_state"), out redundancyState))
                    return redundancyState;
                else
                    return null;
            }
        }
        public string RedundancyPairId { get { return GetTextRecord("redundancy_pairid"); } }
        public string BackupName { get { return GetTextRecord("backup_name"); } }
        public bool IsHardLink { get {
                bool isHardLink;
                if (bool.TryParse(GetTextRecord("is_hardlink"), out isHardLink))
                    return isHardLink;
                else
                    return false;
            }
        }
        public string Organization { get { return GetTextRecord("organization");  } }
        public string Site { get { return GetTextRecord("site"); } }
        /// <summary>
        /// -1 stands for a site id that is missing or not an integer.
        /// </summary>
        public int SiteId { get {
                int siteId;
                if (int.TryParse(GetTextRecord("site_id"), out siteId))
                    return siteId;
                else
                    return -1;
            }
        }
        /// <summary>
        /// Kept apart from any "state" text record entry; Equals compares both.
        /// </summary>
        public ControlServer.ServerState State {
            get { return _State; }
            set { _State = value; }
        }
        /// <summary>
        /// A non-empty assigned value wins; assigning "" or null falls back to the "system_name"
        /// record.
        /// </summary>
        public string SystemName { get {
                // Reflect returns the system name in document level _systemName, not in TextRecord
                if (!string.IsNullOrEmpty(_systemName))
                    return _systemName;
                return GetTextRecord("system_name");
            }
            set {
                if (value != _systemName)
                {
                    _systemName = value;
                }
            }
        }
        public string Firmware { get { return GetTextRecord("firmware"); } }
        /// <summary>
        /// Order: an assigned value first, then "last_updated" parsed with the current culture; if
        /// both are absent, the result is null.
        /// </summary>
        public DateTime? LastUpdated {
            get {
                if (_lastUpdated.HasValue)
                    return _lastUpdated;  // Reflect internal, not in TextRecord

                DateTime lastUpdated;
                if (DateTime.TryParse(GetTextRecord("last_updated"), out lastUpdated))
                    return lastUpdated;
                else
                    return _lastUpdated;
            }
            set {
                if (value != _lastUpdated) {
                    _lastUpdated = value;
                }
            }
        }
        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, with surrounding whitespace; any
        /// other text gives false, as in IsPermitted and IsSupported.
        /// </summary>
        public bool IsPurchased {
            get {
                bool isPurchased;
                if (bool.TryParse(GetTextRecord("purchased"), out isPurchased))
                    return isPurchased;
                else
                    return false;
            }
        }
        public bool IsPermitted {
            get {
                bool isPermitted;
                if (bool.TryParse(GetTextRecord("permitted"), out isPermitted))
                    return isPermitted;
                else
                    return false;
            }
        }
        public bool IsSupported {
            get {
                bool isSupported;
                if (bool.TryParse(GetTextRecord("supported"), out isSupported))
                    return isSupported;
                else
                    return false;
            }
        }
        public string Status { get { return GetTextRecord("status"); } }

        /// <summary>
        /// A plain flag, not part of Equals or the text record.
        /// </summary>
        public bool IsUpdating { get; set; }

        public override bool Equals(Object obj) {
            var retValue = false;

            var other = obj as Service;
            // Services are equal only if they share a key, have the same State and have exactly
            // the same text record contents. The key comparison ignores case, and so does
            // GetHashCode.
            if (other != null && UniqueKey.Equals(other.UniqueKey, StringComparison.InvariantCultureIgnoreCase)) {
                retValue = State.Equals(other.State) && CompareDictionary(TextRecord, other.TextRecord);
            }

            return retValue;
        }

        public override int GetHashCode() {
            // UniqueKey is never null, so the hash comes from the case-insensitive comparer, and
            // services that are Equal always hash alike.
            return UniqueKey == null ? base.GetHashCode() : StringComparer.InvariantCultureIgnoreCase.GetHashCode(UniqueKey);
        }

        /// <summary>
        /// Both null counts as equal and one null as unequal; otherwise the key sets must match and
        /// each value must be equal under ordinal comparison, so {"a":"1"} and {"a":null} differ.
        /// </summary>
        public static bool CompareDictionary(Dictionary<string, string> D1, Dictionary<string, string> D2) {
            if (D1 == null && D2 == null)
                return true;
            if (D1 == null || D2 == null)
                return false;
            if (D1.Count != D2.Count)
                return false;
            if (D1.Keys.Except(D2.Keys).Any())
                return false;
            if (D2.Keys.Except(D1.Keys).Any())
                return false;
            foreach (var pair in D1) {
                if (!D2.ContainsKey(pair.Key))
                    return false;
                if (D1[pair.Key] != D2[pair.Key])
                    return false;
            }
            return true;
        }
    }
}
