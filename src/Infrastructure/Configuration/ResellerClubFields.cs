/*
 * Holds string constants for the ResellerClub request parameter names, fixed parameter values and
 * response keys, grouped by purpose. Each constant is only a literal, so its value must match the
 * exact text, casing included, of the key or value it stands for. The member name has no effect at
 * run time.
 */
namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;

internal static class ResellerClubFields
{
    public const string AuthUserId = "auth-userid";
    public const string ApiKey = "api-key";
    public const string DomainName = "domain-name";
    public const string Tlds = "tlds";
    public const string OrderId = "order-id";
    public const string Options = "options";
    /// <summary>
    /// Unlike the keys around it, OptionsAll is a value to send under the Options key rather than a
    /// key itself.
    /// </summary>
    public const string OptionsAll = "All";
    public const string NoOfRecords = "no-of-records";
    public const string PageNo = "page-no";
    public const string Years = "years";
    /// <summary>
    /// Has the same text as NameserverPrefix below, so editing one leaves the other unchanged even
    /// though both read "ns".
    /// </summary>
    public const string Nameserver = "ns";
    public const string CustomerId = "customer-id";
    public const string RegistrantContactId = "reg-contact-id";
    public const string AdminContactId = "admin-contact-id";
    public const string TechContactId = "tech-contact-id";
    public const string BillingContactId = "billing-contact-id";
    public const string InvoiceOption = "invoice-option";
    /// <summary>
    /// NoInvoice is a value for InvoiceOption, not a parameter name.
    /// </summary>
    public const string NoInvoice = "NoInvoice";
    public const string PurchasePrivacy = "purchase-privacy";
    public const string AutoRenew = "auto-renew";
    public const string AuthCode = "auth-code";
    public const string ExpiryDate = "exp-date";
    public const string ProtectPrivacy = "protect-privacy";
    public const string Reason = "reason";

    // Customer creation fields
    public const string Username = "username";
    /// <summary>
    /// The wire name differs from the member name here ("passwd"), as it does for PostalCode
    /// ("zipcode") and PhoneCountryCode ("phone-cc").
    /// </summary>
    public const string Password = "passwd";
    public const string LanguagePreference = "lang-pref";
    public const string Type = "type";
    public const string Name = "name";
    public const string Company = "company";
    public const string Email = "email";
    public const string AddressLine1 = "address-line-1";
    public const string AddressLine2 = "address-line-2";
    public const string City = "city";
    public const string State = "state";
    public const string Country = "country";
    public const string PostalCode = "zipcode";
    public const string PhoneCountryCode = "phone-cc";
    public const string Phone = "phone";

    // Nameserver fields
    public const string Host = "host";
    public const string Value = "value";
    public const string CurrentValue = "current-value";
    public const string NewValue = "new-value";

    // DNS record fields
    public const string TimeToLive = "ttl";
    public const string Priority = "priority";

    // Contact fields
    public const string ContactStatus = "status";

    // Boolean values
    public const string True = "true";
    public const string False = "false";

    // Entity types
    public const string ContactType = "Contact";
    public const string EnglishLanguage = "en";
    /// <summary>
    /// EnglishLanguage and PrivacyReason are values rather than keys; PrivacyReason is a fixed
    /// free-text string.
    /// </summary>
    public const string PrivacyReason = "Changed from Hostpanel";

    // Response fields
    public const string Status = "status";
    public const string StatusError = "error";
    public const string Message = "message";
    public const string Error = "error";
    /// <summary>
    /// Keys such as RowDomainName hold a dot inside the string itself, for example
    /// "entity.description"; the dot is part of the key text.
    /// </summary>
    public const string RowsInTotal = "recsindb";
    public const string RowDomainName = "entity.description";
    public const string RowOrderId = "orders.orderid";
    public const string RowCustomerUsername = "customer.username";
    public const string RowCustomerId = "customer.customerid";
    public const string EntityId = "entityid";
    public const string DetailsOrderId = "orderid";
    public const string DetailsDomainName = "domainname";
    public const string CurrentStatus = "currentstatus";
    /// <summary>
    /// These status values are exact literals; note the capital A in "InActive" and the spaces in
    /// "Pending Delete Restorable", which an ordinal comparison must match character for character.
    /// </summary>
    public const string StatusActive = "Active";
    public const string StatusInactive = "InActive";
    public const string StatusSuspended = "Suspended";
    public const string StatusPendingDeleteRestorable = "Pending Delete Restorable";
    public const string StatusDeleted = "Deleted";
    public const string StatusArchived = "Archived";
    public const string EndTime = "endtime";
    public const string Recurring = "recurring";
    public const string IsPrivacyProtected = "isprivacyprotected";
    public const string OrderStatus = "orderstatus";
    public const string TransferLock = "transferlock";
    public const string AuthorizationSecret = "domsecret";
    public const string DetailsCustomerId = "customerid";
    public const string NameserverPrefix = "ns";

    // Contact response fields
    public const string RegistrantContact = "registrantcontact";
    public const string ContactEmail = "emailaddr";
    public const string ContactAddress1 = "address1";
    public const string ContactAddress2 = "address2";
    public const string ContactPostalCode = "zip";
    public const string ContactPhoneCountryCode = "telnocc";
    public const string ContactPhone = "telno";

    // DNS response fields
    public const string RecordTimeToLive = "timetolive";

    // Availability response
    public const string Available = "available";
    public const string TakenThroughUs = "regthroughus";
    public const string TakenThroughOthers = "regthroughothers";

    // Search and synchronization fields
    public const string ContactRowPrefix = "contact.";
    public const string RowContactId = "entity.entityid";
    public const string AccountingCurrency = "accountingcurrencysymbol";

    // Price fields
    public const string TldList = "tldlist";
    /// <summary>
    /// These price keys are named for the register, transfer and renew actions, and their text
    /// differs from the member names.
    /// </summary>
    public const string PriceRegister = "addnewdomain";
    public const string PriceTransfer = "addtransferdomain";
    public const string PriceRenew = "renewdomain";
}
