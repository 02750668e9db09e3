/*
 * Models one discovered control server: its fixed identity, names, addresses, redundancy details
 * and availability, with change notifications for bound views. Id is set once at construction,
 * either as given during deserialization or built by CreateUniqueId, and Equals and GetHashCode
 * compare only that Id, ignoring case. Mutable fields are read and written under a single lock
 * object. Some setters raise PropertyChanged, and every notification is followed by a second one
 * for Path, because Path is computed from CoreType, the primary addresses, Organization and Site.
 * Update raises a notification with a null name, which tells listeners that any property may have
 * changed.
 */
namespace TALDEZA.LanteTro
{
	using Newtonsoft.Json;
	using TALDEZA.Common.Enums;
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Linq;

	public class ControlServer : INotifyPropertyChanged
	{
		/// <summary>
		/// AvailabilityLevel maps Offline and Error to Error and Warning to Warning, and sends
		/// every other value, including Contacting and Incompatible, to Ok.
		/// </summary>
		public enum ServerState
		{
			Contacting,
			Error,
			OK,
			Offline,
			Warning,
			Incompatible
		}
		public enum ServerAvailabilityLevel
		{
			Ok,
			Warning,
			Error
		}
		#region Protected Members

		/// <summary>
		/// Lock synchronized accesses to mutable state in this class.
		/// </summary>
		private object _Lock = new object();

		private string _DesignName;
		private string _SystemName;
		/// <summary>
		/// Site and Organization read "(local)" until discovery sets them, so a Reflect Path with
		/// neither set shows "Reflect: (local)/(local)".
		/// </summary>
		private string _Site = "(local)";
		private string _Organization = "(local)";
		private CoreType _CoreType;
		private string _CompileId;
		/// <summary>
		/// Starts empty, so IsReflect stays false until a Reflect id is assigned.
		/// </summary>
		private string _ReflectId = string.Empty;
		private string _BackupReflectId = string.Empty;
		private int _SiteId;
		private string _PrimaryName;

		private RedundancyRole? _RedundencyRole;
		private RedundancyState? _RedundencyState;

		private string _BackupName;

		private char _IconCode;
		private string _Firmware;
		private DateTime? _LastUpdated;
		private bool _isUpdating;
		private ServerState _State;

		#endregion Protected Members

		#region Constructors

		/// <summary>
		/// Constructor used by deserialization e.g. loading local network cache from disk.
		/// </summary>
		[JsonConstructor]
		public ControlServer(string id)
		{
			// The id is taken exactly as stored, and CoreType keeps its default value until it is
			// set.
			Id = id;
		}

		/// <summary>
		/// Construct control server from service discovery event.
		/// </summary>
		public ControlServer(string compileId, CoreType coreType)
		{
			// For compile id "abc", a Reflect core gets "abc|reflect" and a LAN or HardLink core
			// gets "abc|".
			Id = CreateUniqueId(compileId, coreType);
			CoreType = coreType;
		}

		/// <summary>
		/// Construct control server from service discovery event.
		/// </summary>
		public ControlServer(string compileId, AdvertisementType adType)
		{
			Id = CreateUniqueId(compileId, adType);
			// Only a Reflect advertisement yields CoreType.Reflect; every other advertisement type
			// becomes LAN, so this constructor never produces HardLink.
			CoreType = (adType == AdvertisementType.Reflect) ? CoreType.Reflect : CoreType.LAN;
		}

		#endregion Constructors

		#region Public Events

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Update tracked properties after change
		/// </summary>
		public void Update()
		{
			// A null property name is the standard signal that all properties may have changed.
			OnPropertyChanged(null);
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			// Path is computed, so it is announced after every change to keep displays of it
			// current.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Path"));
		}

		#endregion Public Events

		#region Public Members
		public readonly string Id;

		public string DesignName
		{
			get { lock (_Lock) { return _DesignName; } }
			set { lock (_Lock) { _DesignName = value; } }
		}

		public string SystemName
		{
			get { lock (_Lock) { return _SystemName; } }
			set { lock (_Lock) { _SystemName = value; } }
		}

		public string Site
		{
			get { lock (_Lock) { return _Site; } }
			set
			{
				lock (_Lock)
				{
					// The string == comparison is ordinal and case-sensitive, so a value that
					// differs only in case still counts as a change and raises a notification.
					if (_Site != value)
					{
						_Site = value;
						OnPropertyChanged("Site");
					}
				}
			}
		}

		public string Organization
		{
			get { lock (_Lock) { return _Organization; } }
			set
			{
				lock (_Lock)
				{
					if (_Organization != value)
					{
						_Organization = value;
						OnPropertyChanged("Organization");
					}
				}
			}
		}

		/// <summary>
		/// Determines the display value for what path the end-user should expect to download the file. 
		/// Primarily useful in the device up-loader window, as it provides more meaningful info for reflect cores.
		/// </summary>
		public string Path
		{
			get
			{
				string path = "";
				// For a LAN core with primary addresses A and B, the result is "LAN: A,B"; backup
				// addresses are never shown.
				switch (this.CoreType)
				{
					case CoreType.LAN:
						path = $"LAN: {this.IPString}";
						break;
					case CoreType.HardLink:
						path = $"Hard Link: {this.IPString}";
						break;
					case CoreType.Reflect:
						path = $"Reflect: {this.Organization}/{this.Site}";
						break;
					default:
						path = "N/A";
						break;
				}
				return path;
			}
		}

		/// <summary>
		/// These access flags default to true and are not serialized, so they return to true when a
		/// server is loaded from JSON.
		/// </summary>
		[JsonIgnore]
		private bool _IsPermitted = true;
		public bool IsPermitted
		{
			get { lock (_Lock) { return _IsPermitted; } }
			// The notification is raised after the lock is released.
			set { lock (_Lock) { _IsPermitted = value; } OnPropertyChanged("IsPermitted"); }
		}

		[JsonIgnore]
		private bool _IsSupported = true;
		public bool IsSupported
		{
			get { lock (_Lock) { return _IsSupported; } }
			set { lock (_Lock) { _IsSupported = value; } OnPropertyChanged("IsSupported"); }
		}

		[JsonIgnore]
		private bool _IsPurchased = true;
		public bool IsPurchased
		{
			get { lock (_Lock) { return _IsPurchased; } }
			set { lock (_Lock) { _IsPurchased = value; } OnPropertyChanged("IsPurchased"); }
		}

		[JsonIgnore]
		public ServerAvailabilityLevel AvailabilityLevel
		{
			get
			{
				lock (_Lock)
				{
					// Any false access flag forces Error, whatever the state is; only after that
					// does the state decide the level.
					if (!IsPermitted || !IsPurchased || !IsSupported ||
						State == ServerState.Offline || State == ServerState.Error)
					{
						return ServerAvailabilityLevel.Error;
					}
					else if (State == ServerState.OK)
					{
						return ServerAvailabilityLevel.Ok;
					}
					else if (State == ServerState.Warning)
					{
						return ServerAvailabilityLevel.Warning;
					}
					// Reached for Contacting and Incompatible.
					return ServerAvailabilityLevel.Ok;
				}
			}
		}

		public CoreType CoreType
		{
			get { lock (_Lock) { return _CoreType; } }
			set { lock (_Lock) { _CoreType = value; } }
		}

		public string CompileId
		{
			get { lock (_Lock) { return _CompileId; } }
			set { lock (_Lock) { _CompileId = value; } }
		}

		public string ReflectId
		{
			get { lock (_Lock) { return _ReflectId; } }
			set { lock (_Lock) { _ReflectId = value; } }
		}

		public string BackupReflectId // used only by controllers, not by core manager nor designer
		{
			get { lock (_Lock) { return _BackupReflectId; } }
			set { lock (_Lock) { _BackupReflectId = value; } }
		}

		[JsonIgnore]
		public bool IsReflect => !string.IsNullOrEmpty(ReflectId);

		public int SiteId
		{
			get { lock (_Lock) { return _SiteId; } }
			set { lock (_Lock) { _SiteId = value; } }
		}

		[JsonIgnore]
		public string IPString
		{
			get
			{
				// Returns an empty string when PrimaryIps is null and joins the addresses with
				// commas and no spaces.
				if (PrimaryIps != null)
				{
					return string.Join(",", this.PrimaryIps);
				}
				return "";
			}
		}

		public string PrimaryName
		{
			get { lock (_Lock) { return _PrimaryName; } }
			set { lock (_Lock) { _PrimaryName = value; } }
		}
		[JsonIgnore]
		public bool IsRedundant
		{
			get
			{
				// Any non-empty BackupName counts as redundant, even when BackupIps is empty.
				return !string.IsNullOrEmpty(BackupName);
			}
		}

		[JsonIgnore]
		public RedundancyRole? RedundancyRole
		{
			get { lock (_Lock) { return _RedundencyRole; } }
			set { lock (_Lock) { _RedundencyRole = value; } }
		}

		[JsonIgnore]
		public RedundancyState? RedundancyState
		{
			get { lock (_Lock) { return _RedundencyState; } }
			set { lock (_Lock) { _RedundencyState = value; } }
		}

		/// <summary>
		/// The getter returns the stored list itself, so a caller that clears or adds to it changes
		/// this server directly.
		/// </summary>
		private List<string> _PrimaryIps = new List<string>();
		public List<string> PrimaryIps
		{
			get { lock (_Lock) { return _PrimaryIps; } }
			set { lock (_Lock) { _PrimaryIps = value; } }
		}

		public string BackupName
		{
			get { lock (_Lock) { return _BackupName; } }
			set { lock (_Lock) { _BackupName = value; } }
		}

		private List<string> _BackupIps = new List<string>();
		public List<string> BackupIps
		{
			get { lock (_Lock) { return _BackupIps; } }
			set { lock (_Lock) { _BackupIps = value; } }
		}

		[JsonIgnore]
		public string[] Ips
		{
			// Builds a new array on each call, with primary addresses first and then backup
			// addresses.
			get { lock (_Lock) { return PrimaryIps.Concat(BackupIps).ToArray(); } }
		}

		public char IconCode
		{
			get
			{
				return _IconCode;
			}
			set
			{
				// This setter raises no notification, so a changed icon code reaches views only
				// through Update.
				if (_IconCode != value)
				{
					_IconCode = value;
				}
			}
		}

		[JsonIgnore]
		public string Firmware
		{
			get { lock (_Lock) { return _Firmware; } }
			set { lock (_Lock) { _Firmware = value; } OnPropertyChanged("Firmware"); }
		}

		[JsonIgnore]
		public DateTime? LastUpdated
		{
			get { lock (_Lock) { return _LastUpdated; } }
			set { lock (_Lock) { _LastUpdated = value; } OnPropertyChanged("LastUpdated"); }
		}

		public bool IsUpdating
		{
			get { lock (_Lock) { return _isUpdating; } }
			set { lock (_Lock) { _isUpdating = value; } }
		}
		/// <summary>
		/// Related server.
		/// </summary>
		private ObservableCollection<ControlServer> children = new ObservableCollection<ControlServer>();
		[JsonIgnore]
		public ObservableCollection<ControlServer> Children
		{
			get
			{
				// A null collection set through the setter is replaced on the next read, so the
				// getter never returns null.
				if (children == null)
				{
					children = new ObservableCollection<ControlServer>();
				}
				return children;
			}
			set { children = value; }
		}

		[JsonIgnore]
		public bool IsEmpty { get { return (Ips.Length == 0) && (!this.IsRedundant); } }

		/// <summary>
		/// Server state of this server.
		/// </summary>
		public ServerState State
		{
			get { lock (_Lock) { return _State; } }
			set { lock (_Lock) { _State = value; } OnPropertyChanged("State"); }
		}

		#endregion Public Members

		#region Static methods
		/// <summary>
		/// Only Reflect adds a suffix, so LAN and HardLink cores with the same compile id share one
		/// id, while Reflect gets a separate one; a null compileId gives "|".
		/// </summary>
		public static string CreateUniqueId(string compileId, CoreType coreType = CoreType.LAN)
		{
			string suffix = string.Empty;
			if (coreType == CoreType.Reflect)
			{
				suffix = CoreType.Reflect.ToString().ToLowerInvariant();
			}
			return compileId + "|" + suffix;
		}

		public static string CreateUniqueId(string compileId, AdvertisementType adType)
		{
			CoreType ct = GetCoreTypeByAdType(adType);
			return CreateUniqueId(compileId, ct);
		}

		public static string CreateUniqueId(string compileId, bool isReflect)
		{
			return CreateUniqueId(compileId, (isReflect ? CoreType.Reflect : CoreType.LAN));
		}

		public static CoreType GetCoreTypeByAdType(AdvertisementType adType)
		{
			return (adType == AdvertisementType.Reflect) ? CoreType.Reflect : CoreType.LAN;
		}

		#endregion

		#region Equatable
		public override bool Equals(object obj)
		{
			ControlServer other = obj as ControlServer;
			if (other != null && this.Id != null)
			{
				// An instance whose Id is null is equal to nothing, not even to itself.
				return this.Id.Equals(other.Id, StringComparison.InvariantCultureIgnoreCase); // design name, system name or compile id can all change, ID will not.
			}
			return false;
		}

		public override int GetHashCode()
		{
			if (this.Id == null)
			{
				return base.GetHashCode();
			}
			// This uses the same case-insensitive comparison as Equals, so ids that differ only in
			// case hash the same.
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Id);
		}
		#endregion Equatable
	}
}
