namespace TALDEZA.LanteTro
{
	using Newtonsoft.Json;
	using TALDEZA.LanteTro.APIModel;
	using System;

	/// <summary>
	/// Modeled after Core Manager API response
	/// </summary>
	public class FirmwareInfo
	{
		[JsonProperty("hash")]
		public string Hash { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("build")]
		public string Build { get; set; }

		[JsonProperty("manifest")]
		public FirmwareManifest Manifest { get; set; }

		/// <summary>
		/// The Reflect variant reads the same "status" key into a different shape through
		/// CoreStatus.
		/// </summary>
		[JsonProperty("status")] // The IOCC version url requires that the user be logged in, otherwise this will be null.
		public FirmwareInfoStatus Status { get; set; }

		[JsonProperty("installStatus")]
		public FirmwareInstallStatus InstallStatus { get; set; }

		/// <summary>
		/// These flags have no JsonProperty. FirmwareInfoDataMeta overwrites them from meta.access
		/// whenever that is present.
		/// </summary>
		public bool Purchased { get; set; }
		public bool Permitted { get; set; }
		public bool Supported { get; set; }
	}

	/// <summary>
	/// Responses about a Reflect core carry a manifest-and-status object under "status" instead of
	/// the plain state/progress/detail shape.
	/// </summary>
	public class FirmwareInfoReflect : FirmwareInfo
	{
		[JsonProperty("status")] // This status reflects the update status of the core.
		public FirmwareInfoManifestStatus CoreStatus { get; set; }
	}

	public class FirmwareInfoManifestStatus
	{
		[JsonProperty("manifest")]
		public FirmwareManifest Manifest { get; set; }

		[JsonProperty("status")]
		public FirmwareInfoStatus Status { get; set; }
	}

	public class FirmwareInfoStatus
	{
		[JsonProperty("state")]
		public string State { get; set; }

		[JsonProperty("progress")]
		public int Progress { get; set; }

		[JsonProperty("detail")]
		public string Detail { get; set; }
	}

	/// <summary>
	/// Wrapper for a { data, meta } response.
	/// </summary>
	public class FirmwareInfoDataMeta<T> where T : FirmwareInfo
	{
		public T Data { get; set; }
		public MetaData Meta { get; set; }

		/// <summary>
		/// Necessary for Newtonsoft.Json to search the rest of the constructors by labeling the appropriate constructor.
		/// </summary>
		[JsonConstructor]
		public FirmwareInfoDataMeta(T data, MetaData meta)
		{
			Data = data;
			Meta = meta;
			// If meta or meta.access is null, the three flags keep their defaults. If meta.access
			// is present, Data must be non-null or this throws.
			if (meta?.access != null)
			{
				Data.Purchased = meta.access.purchased;
				Data.Permitted = meta.access.permitted;
				Data.Supported = meta.access.supported;
			}
		}
	}

	public class NotAuthorizedException : Exception
	{
		public NotAuthorizedException()
		{
		}

		public NotAuthorizedException(string message)
			: base(message)
		{
		}

		public NotAuthorizedException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	public class NotFoundException : Exception
	{
		public NotFoundException()
		{
		}

		public NotFoundException(string message)
			: base(message)
		{
		}

		public NotFoundException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
