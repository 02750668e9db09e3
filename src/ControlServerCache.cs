namespace TALDEZA.LanteTro
{
	using Newtonsoft.Json;
	using TALDEZA.Common.Enums;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	public class ControlServerCacheChangedEvent : EventArgs
	{
		public enum Changes { Added, Removed }
		public Changes Change;
		public ControlServer Server;
	}

	/// <summary>
	/// Holds one ControlServer per unique id, fed by the shared ServiceBrowser. Added is raised for
	/// new entries and for updates to existing ones alike.
	/// </summary>
	public class ControlServerCache
	{
		public delegate void ChangedHandler(object sender, ControlServerCacheChangedEvent args);

		#region Event

		public event ChangedHandler Changed; // After any change

		#endregion

		#region Constructors

		public ControlServerCache(ILogger logger)
		{
			this._Logger = logger;
			// The browser is a singleton, so the most recently constructed cache sets its logger.
			ServiceBrowser.Singleton.Logger = logger;
		}

		#endregion Constructors

		#region Public Members

		public ControlServer[] Servers
		{
			get { return this._ControlServers.Values; }
		}

		/// <summary>
		/// With isReflect false, this looks up the LAN id, which is also the HardLink id.
		/// </summary>
		public ControlServer Get(string compileId, bool isReflect = false)
		{
			ControlServer server = null;
			_ControlServers.Get(ControlServer.CreateUniqueId(compileId, isReflect), out server);
			return server;
		}

		public void Start()
		{
			// Subscribing before replaying current services means none are missed in between. A
			// service seen twice just updates its existing entry.
			ServiceBrowser.Singleton.ServiceChanged += _Browser_ServiceChanged;
			foreach (var service in ServiceBrowser.Singleton.CurrentServices)
			{
				AddService(service);
				// Blocks the calling thread 10 ms per service, e.g. about 1 s for 100 services.
				Thread.Sleep(10);
			}
		}

		public void Stop()
		{
			ServiceBrowser.Singleton.ServiceChanged -= _Browser_ServiceChanged;
		}

		#endregion Public Members

		#region Protected Members

		private async void GetStatus(ControlServer server)
		{
			server.State = ControlServer.ServerState.Contacting;
			CommunicationMethod cm = await Util.BestCommunicationMethodAsync(server.Ips, true);
			server.State = (cm.IsValid ? ControlServer.ServerState.OK : ControlServer.ServerState.Error);
		}

		private void AddService(Service service)
		{
			// Only advertisements with no role or the "core" role are tracked.
			if (string.IsNullOrEmpty(service.Role) || service.Role == "core")
			{
				CoreType serverCoreType = CoreType.LAN;
				if (service.IsHardLink)
				{
					serverCoreType = CoreType.HardLink;
				}
				else if (service.AdType == AdvertisementType.Reflect)
				{
					serverCoreType = CoreType.Reflect;
				}

				// An advertisement without a compile id only clears entries matching this host.
				if (string.IsNullOrEmpty(service.CompileId))
				{
					RemoveByName(service, serverCoreType);
					return;
				}

				// Create a unique Id combining compile id with core type.
				// Thereby allowing a plugin in designer that normally shows only LAN server, to selectively filter out reflect servers by core type, and thus discover any hidden hybrid cores.
				string id = ControlServer.CreateUniqueId(service.CompileId, serverCoreType);
				ControlServer server;

				// Lookup and insert share one lock so concurrent adds of the same id create a
				// single entry. The field updates below run outside it.
				lock (_Lock)
				{
					if (!_ControlServers.Get(id, out server))
					{
						// When the id is new, an entry for the same host, type and reflect id
						// under another compile id is dropped first.
						RemoveByName(service, serverCoreType);
						server = new ControlServer(service.CompileId, serverCoreType);
						// Cleared only after Added is raised at the end. Every early return below
						// leaves it true.
						server.IsUpdating = true;
						if (service.AdType == AdvertisementType.Reflect)
						{
							server.CoreType = CoreType.Reflect;
							if (service.IsPrimary)
							{
								server.ReflectId = service.ReflectId;
								server.PrimaryName = service.HostName;
							}
							else
							{
								server.BackupReflectId = service.ReflectId;
								server.BackupName = service.HostName;
							}
						}
						_ControlServers.Add(id, server);
					}
				}

				// The Removed event is raised, but the entry stays in the dictionary.
				if ((server.CoreType == CoreType.Reflect) &&
					((service?.Status?.Equals("idle", StringComparison.InvariantCultureIgnoreCase)) == true))
				{
					// When Reflect has no cores, it still advertises as "idle"
					if (service.RedundancyRole == null)
					{
						// HA reflect cores will advertise as a backup in idle mode, do not remove, but only if the server role is not set. If set, core must be offline.
						Changed?.Invoke(this, new ControlServerCacheChangedEvent
						{
							Change = ControlServerCacheChangedEvent.Changes.Removed,
							Server = server
						});
					}
					return;
				}

				server.CoreType = serverCoreType;
				server.CompileId = service.CompileId;
				server.SystemName = service.SystemName;
				// SystemName falls back to DesignName when the advertisement has none.
				if(string.IsNullOrEmpty(server.SystemName))
                {
					server.SystemName = service.DesignName;
				}
				server.DesignName = service.DesignName;
				server.State = service.State;
				server.RedundancyRole = service.RedundancyRole;
				server.RedundancyState = service.RedundancyState;
				server.Organization = service.Organization;
				server.Site = service.Site;
				server.SiteId = service.SiteId;
				server.Firmware = service.Firmware;
				server.LastUpdated = service.LastUpdated;

				if (service.IsPrimary)
				{
					// A primary that is not Active in a redundant Reflect pair keeps the existing
					// PrimaryName.
					if ((server.CoreType == CoreType.Reflect)
						&& (service.RedundancyRole != null)
						&& (service.RedundancyState != RedundancyState.Active))
						{
							// In cases where one core is active and one is in standby, only the active state core will set the name.
					}
					else
					{
						server.PrimaryName = service.HostName;
					}

					server.PrimaryIps = service.Ips;
					server.ReflectId = service.ReflectId;
					if (!string.IsNullOrEmpty(service.RedundancyPairId))
					{
						server.BackupReflectId = service.RedundancyPairId;
					}
				}
				else
				{
					server.BackupIps = service.Ips;
					server.BackupName = service.HostName;
					if ((server.CoreType == CoreType.Reflect) && (string.IsNullOrEmpty(server.BackupReflectId)))
					{
						// Reflect Cores are always primary.
						server.BackupReflectId = service.ReflectId;
					}
					if (!string.IsNullOrEmpty(service.RedundancyPairId))
					{
						server.ReflectId = service.RedundancyPairId;
					}
					// A backup that arrives first also fills PrimaryName, so there is always a
					// display name.
					if (string.IsNullOrEmpty(server.PrimaryName))
					{
						server.PrimaryName = service.HostName;
					}
					else if ((server.CoreType == CoreType.Reflect) && (server.RedundancyState == RedundancyState.Active) && (server.State == ControlServer.ServerState.OK))
					{
						// After a switchover on a reflect site, the HA cores swap active/standby roles.
						server.PrimaryName = service.HostName;
					}
				}

				if (server.CoreType == CoreType.Reflect) // Normally these flags will always be true on LAN/HardLink ControlServers, until the service is forgotten.
				{
					server.IsPermitted = service.IsPermitted;
					server.IsPurchased = service.IsPurchased;
					server.IsSupported = service.IsSupported;

					// If the state is offline, maintain that flag. If not, check to see if the core is still "updatable"
					if (server.State != ControlServer.ServerState.Offline)
					{
						if (!service.IsPermitted || !service.IsPurchased || !service.IsSupported)
						{
							server.State = ControlServer.ServerState.Error;
						}
					}
				}

				// Properties are refreshed before Changed fires, so listeners see the new values.
				server.Update();

				// The entry is still updated, but no Added is raised for it.
				if ((server.CoreType == CoreType.LAN) && (HardLinkManager.Links.Any(x => x.IsEnabled && (server.PrimaryIps.Contains(x.IpAddress) || server.BackupIps.Contains(x.IpAddress)))))
				{
					// Hard link disables LAN discovery for the same core, LAN core may still be available on other addresses.
					return;
				}

				if ((server.CoreType == CoreType.Reflect)
					&& (service.RedundancyRole != null)
					&& (service.RedundancyState != RedundancyState.Active))
				{
					// In cases where one core is active and one is in standby, ignore the one in standby.
					return;
				}

				Changed?.Invoke(this, new ControlServerCacheChangedEvent
				{
					Change = ControlServerCacheChangedEvent.Changes.Added,
					Server = server
				});
				server.IsUpdating = false;
			}
		}

		private void RemoveByName(Service service, CoreType serverCoreType)
		{
			lock (_Lock)
			{
				// Matches case-insensitively on either side: host name, core type and reflect id
				// must all agree. Two nulls compare equal.
				foreach (var server in _ControlServers.Values.Where(s =>
				s.PrimaryName?.ToLowerInvariant() == service.HostName?.ToLowerInvariant() && s.CoreType == serverCoreType && s.ReflectId?.ToLowerInvariant() == service.ReflectId?.ToLowerInvariant() ||
				s.BackupName?.ToLowerInvariant() == service.HostName?.ToLowerInvariant() && s.CoreType == serverCoreType && s.BackupReflectId?.ToLowerInvariant() == service.ReflectId?.ToLowerInvariant()
				))
				{
					_ControlServers.Remove(server.Id);
					// Raised while _Lock is held. AddService calls in here already holding it,
					// which the Monitor allows.
					Changed?.Invoke(this, new ControlServerCacheChangedEvent
					{
						Change = ControlServerCacheChangedEvent.Changes.Removed,
						Server = server
					});
				}
			}
		}

		private void RemoveService(Service service)
		{
			// Advertisements without UniqueKey are ignored.
			if (service != null && !string.IsNullOrEmpty(service.UniqueKey))
			{
				lock (_Lock)
				{
					ControlServer server;
					// The id is built from AdType, so a HardLink removal targets the LAN-form id.
					string id = ControlServer.CreateUniqueId(service.CompileId, service.AdType);
					if (_ControlServers.Get(id, out server))
					{
						if (service.IsPrimary)
						{
							server.PrimaryIps.Clear();
							// The backup host name is promoted to PrimaryName. BackupName and
							// BackupIps stay, so the entry is not empty yet.
							server.PrimaryName = server.BackupName;
						}
						else
						{
							server.BackupIps.Clear();
							server.BackupName = string.Empty;
						}
						// Removed only when there are no addresses left and no backup name.
						if (server.IsEmpty)
						{
							_ControlServers.Remove(id);
						}
					}

					// server is null when the id was unknown, and then nothing is raised.
					if (server != null)
					{
						if(server.IsEmpty)
                        {
							Changed?.Invoke(this, new ControlServerCacheChangedEvent
							{
								Change = ControlServerCacheChangedEvent.Changes.Removed,
								Server = server
							});
							return;
						}
						else
						{
							// For HA pairs in reflect, the redundancy fields also need to be updated, especially when the active changes.
							server.Update(); 
							// A partial removal is reported as Added so listeners refresh the
							// entry.
							Changed?.Invoke(this, new ControlServerCacheChangedEvent
							{
								Change = ControlServerCacheChangedEvent.Changes.Added,
								Server = server
							});
						}
						
					}
				}
			}
		}

		#endregion Protected Members

		#region Members

		private ThreadSafeDictionary<ControlServer> _ControlServers = new ThreadSafeDictionary<ControlServer>();
		private object _Lock = new object(); // synchronize accesses to mutable state in this class

		private ILogger _Logger;

		#endregion Members

		#region Event Handlers

		private void _Browser_ServiceChanged(object sender, ServiceChangeEventArgs e)
		{
			try
			{
				if (e.Change == ServiceChangeEventArgs.Changes.Added)
				{
					AddService(e.Service);
				}
				else
				{
					RemoveService(e.Service);
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and not rethrown, so a failing service does not propagate
				// into the browser's event raise.
				if (_Logger != null)
				{
					_Logger.Error("Error handling control server cache change", ex);
				}
			}
		}

		#endregion Event Handlers
	}
}
