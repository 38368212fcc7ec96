/*
 * Plain classes mirror the JSON that a store SKU carries in its extended data, and one static
 * entry point deserializes that text into the root SkuExtendedJsonData. Nested JSON objects map
 * onto the classes here. Arrays whose items are never inspected are kept as List<object>. The
 * activation manager reads only Sku.CollectionData from the result, using it to judge whether the
 * app itself was owned.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WindowTop.Managers.ActivationManagers.UwpActivationManager.Models.SkuExtendedJsonData
{
	// Parsed content of StoreSku.ExtendedJsonData
	public class LegalText
	{
		public string Copyright { get; set; }
		public string CopyrightUri { get; set; }
		public string PrivacyPolicy { get; set; }
		public string PrivacyPolicyUri { get; set; }
		public string Tou { get; set; }
		public string TouUri { get; set; }
	}

	/// <summary>
	/// One element of Sku.LocalizedProperties, identified by its Language string.
	/// </summary>
	public class LocalizedProperty
	{
		public string SkuDescription { get; set; }
		public string SkuTitle { get; set; }
		public string SkuButtonTitle { get; set; }
		public List<object> SkuDisplayRank { get; set; }
		public LegalText LegalText { get; set; }
		public string Language { get; set; }
	}

	public class Properties
	{
		public string FulfillmentType { get; set; }
		public List<object> BundledSkus { get; set; }
		public bool IsRepurchasable { get; set; }
		public int SkuDisplayRank { get; set; }
		public bool IsTrial { get; set; }
	}

	/// <summary>
	/// These names are lowercase to match the JSON keys, because JsonSerializer with default
	/// options matches property names case-sensitively. A key missing from the JSON leaves its
	/// default, such as DateTime.MinValue for the dates.
	/// </summary>
	public class CollectionData
	{
		/// <summary>
		/// The activation manager compares this against a fixed cutoff to decide whether the app
		/// counts as purchased.
		/// </summary>
		public DateTime acquiredDate { get; set; }
		public bool autoRenew { get; set; }
		public List<object> additionalIds { get; set; }
		public List<object> effectiveBeneficiaries { get; set; }
		public DateTime endDate { get; set; }
		public List<object> externalReferences { get; set; }
		public List<object> fulfillmentData { get; set; }
		public bool isCacheable { get; set; }
		public string itemId { get; set; }
		public string localTicketReference { get; set; }
		public DateTime modifiedDate { get; set; }
		public List<object> musicTracksInfo { get; set; }
		public string orderId { get; set; }
		public string orderLineItemId { get; set; }
		public string ownershipType { get; set; }
		public string productFamily { get; set; }
		public string productId { get; set; }
		public string productKind { get; set; }
		public string productTitleId { get; set; }
		public string purchasedCountry { get; set; }
		public int quantity { get; set; }
		public string skuId { get; set; }
		public string skuType { get; set; }
		public DateTime startDate { get; set; }
		public string status { get; set; }
		public List<object> tags { get; set; }
		public string transactionId { get; set; }
	}

	/// <summary>
	/// Root SKU node. CollectionData is null when the JSON has no such object, and callers check
	/// for that before reading it.
	/// </summary>
	public class Sku
	{
		public List<LocalizedProperty> LocalizedProperties { get; set; }
		public Properties Properties { get; set; }
		public string SkuId { get; set; }
		public object RecurrencePolicy { get; set; }
		public CollectionData CollectionData { get; set; }
	}

	public class Conditions
	{
		public DateTime EndDate { get; set; }
	}

	public class Price
	{
		public string CurrencyCode { get; set; }
		public int ListPrice { get; set; }
		public int MSRP { get; set; }
	}

	public class OrderManagementData
	{
		public Price Price { get; set; }
	}

	public class Availability
	{
		public List<string> Actions { get; set; }
		public string AvailabilityId { get; set; }
		public Conditions Conditions { get; set; }
		public OrderManagementData OrderManagementData { get; set; }
		public int DisplayRank { get; set; }
		public bool RemediationRequired { get; set; }
	}

	/// <summary>
	/// Root of the parsed document, holding the SKU and its availability entries.
	/// </summary>
	public class SkuExtendedJsonData
	{
		public Sku Sku { get; set; }
		public List<Availability> Availabilities { get; set; }

		/// <summary>
		/// Uses default serializer options, so null text throws ArgumentNullException and malformed
		/// JSON throws JsonException. The caller catches these for each SKU separately.
		/// </summary>
		public static SkuExtendedJsonData GetFromJson(string json)
		{
			return JsonSerializer.Deserialize<SkuExtendedJsonData>(json);
		}
	}
}
