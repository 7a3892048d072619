/*
 * JSON shapes for service licenses: a full license record, a request to issue one, a renewal
 * request carrying package numbers, and a transfer request that moves a license from one serial
 * number to another. JsonPropertyName attributes fix the wire names, so renaming a C# property
 * does not change the JSON. The renewal request converts its raw integers into Purchasables values
 * only when they are read, and it keeps those computed lists out of the JSON.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ServiceLicense
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("serialNumber")]
	public string SerialNumber { get; set; } = null!;

	[JsonPropertyName("serviceType")]
	public ServiceType ServiceType { get; set; }

	/// <summary>
	/// Unlike the start and end dates, the issue date may be absent and stays null.
	/// </summary>
	[JsonPropertyName("issueDate")]
	public DateTime? IssueDate { get; set; }

	[JsonPropertyName("startDate")]
	public DateTime StartDate { get; set; }

	[JsonPropertyName("endDate")]
	public DateTime EndDate { get; set; }

	[JsonPropertyName("customerEmail")]
	public string CustomerEmail { get; set; } = null!;

	[JsonPropertyName("customerName")]
	public string CustomerName { get; set; } = null!;

	[JsonPropertyName("units")]
	public int? Units { get; set; }

	[JsonPropertyName("isTrial")]
	public bool IsTrial { get; set; }
}

/// <summary>
/// Holds the same fields as ServiceLicense except Id, IssueDate and IsTrial.
/// </summary>
public class ServiceLicenseRequest
{
	[JsonPropertyName("serialNumber")]
	public string SerialNumber { get; set; } = null!;

	[JsonPropertyName("serviceType")]
	public ServiceType ServiceType { get; set; }

	[JsonPropertyName("startDate")]
	public DateTime StartDate { get; set; }

	[JsonPropertyName("endDate")]
	public DateTime EndDate { get; set; }

	[JsonPropertyName("customerEmail")]
	public string CustomerEmail { get; set; } = null!;

	[JsonPropertyName("customerName")]
	public string CustomerName { get; set; } = null!;

	[JsonPropertyName("units")]
	public int? Units { get; set; }
}

public class ServiceLicenseRenewRequest
{
	[JsonPropertyName("licenseId")]
	public string LicenseId { get; set; } = null!;

	[JsonPropertyName("purchasedPackages")]
	public List<int> PurchasedPackages { get; set; } = null!;

	/// <summary>
	/// If any number is not a defined Purchasables value, the whole list comes back empty instead
	/// of partly converted. For example, [1, 999] with 999 undefined gives [].
	/// </summary>
	[JsonIgnore]
	public List<Purchasables> Purchasables => PurchasedPackages.ConvertAll(i => Enum.IsDefined((Purchasables)i)) is var isdefinedList && isdefinedList.Contains(false) ? [] :
		PurchasedPackages.ConvertAll(i => (Purchasables)i);

	/// <summary>
	/// Built from Purchasables, so this list is also empty whenever any package number is
	/// undefined.
	/// </summary>
	[JsonIgnore]
	public List<string> PurchasedPackageNames => Purchasables.ConvertAll(i => i.ToString());
}

public class ServiceLicenseTransferRequest
{
	[JsonPropertyName("licenseId")]
	public string LicenseId { get; set; } = null!;

	[JsonPropertyName("oldSerialNumber")]
	public string OldSerialNumber { get; set; } = null!;

	[JsonPropertyName("newSerialNumber")]
	public string NewSerialNumber { get; set; } = null!;
}
