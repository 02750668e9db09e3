/*
 * Represents a Core Manager firmware manifest as a list of packages read from JSON by the property
 * names given on each field. Two packages count as equal only when both the package name and the
 * hash match, ignoring case. A manifest prints as its packages' text joined by commas.
 */
namespace TALDEZA.LanteTro
{
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class FirmwareManifest : List<FirmwarePackage>
	{
		public FirmwareManifest() { }

		public FirmwareManifest(List<FirmwarePackage> firmwarePackages)
			: base(firmwarePackages)
		{

		}

		public override string ToString()
		{
			// Each element is formatted by FirmwarePackage.ToString, giving "[Package Name: p,
			// Hash: h, File Name: f],[...]".
			return string.Join(",", this);
		}
	}

	/// <summary>
	/// Modeled after Core Manager API response
	/// </summary>
	public class FirmwarePackage
	{
		[JsonProperty("package")]
		public string PackageName { get; set; }

		[JsonProperty("hash")]
		public string Hash { get; set; }

		[JsonProperty("fileName")]
		public string FileName { get; set; }

		[JsonProperty("signature")]
		public string Signature { get; set; }

		[JsonProperty("contentType")]
		public string ContentType { get; set; }

		/// <summary>
		/// Stays false when the JSON has no reboot field.
		/// </summary>
		[JsonProperty("reboot")]
		public bool Reboot { get; set; } = false;

		public override bool Equals(object obj)
		{
			// A null PackageName or Hash on this package makes the result false, even when the
			// other package's value is also null.
			if (obj is FirmwarePackage other)
			{
				// hash could be empty or null depending on cmapi version, so only check that first, then hash
				return (this.PackageName?.Equals(other?.PackageName, StringComparison.InvariantCultureIgnoreCase) ?? false)
					&& (this.Hash?.Equals(other?.Hash, StringComparison.InvariantCultureIgnoreCase) ?? false);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Null values hash as empty strings, and the case-insensitive comparer keeps equal
			// packages hashing alike.
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(PackageName ?? "") ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(Hash ?? "");
		}

		public override string ToString()
		{
			return string.Format("[Package Name: {0}, Hash: {1}, File Name: {2}]",
			PackageName,
			Hash,
			FileName);
		}
	}
}
