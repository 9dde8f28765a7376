// Stand-in for the registrar's HTTP API, a remote server that can't be had here: an in-memory
// HttpMessageHandler that answers the calls in shared/wire-contract.md from the state it keeps.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ResellerClubApi;

/// <summary>One product of the price list: its TLDs and its prices by years for each action.</summary>
public sealed record ProductPrices(
    IReadOnlyList<string> Tlds,
    IReadOnlyDictionary<int, decimal> Register,
    IReadOnlyDictionary<int, decimal> Transfer,
    IReadOnlyDictionary<int, decimal> Renew);

/// <summary>A contact as the registrar keeps it, its details under the names a read gives them.</summary>
public sealed record HeldContact(string Id, string CustomerId, IReadOnlyDictionary<string, string> Details);

/// <summary>A domain order as the registrar keeps it.</summary>
public sealed class HeldOrder(string id, string name, string customerId)
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public string CustomerId { get; } = customerId;

    /// <summary>Active, InActive (a transfer that waits) or Deleted.</summary>
    public string Status { get; set; } = "Active";

    public DateTimeOffset? Expiry { get; set; }

    public bool AutoRenew { get; set; }

    public bool Privacy { get; set; }

    public bool Lock { get; set; }

    public string AuthCode { get; set; } = "";

    /// <summary>The registrant, admin, tech and billing contact ids.</summary>
    public string[] ContactIds { get; set; } = [];

    public List<string> Nameservers { get; set; } = [];
}

/// <summary>The registrar's HTTP API, answered in memory for one account.</summary>
public sealed partial class ResellerClubApiHandler(
    string userId,
    string apiKey,
    string currency,
    IReadOnlyDictionary<string, ProductPrices> products,
    IReadOnlyList<string> defaultNameservers,
    TimeProvider? time = null) : HttpMessageHandler
{
    private const string Denied = "Access Denied. You are not allowed to perform this action";

    // The contact fields as a write names them, and as a read gives them back.
    private static readonly (string Write, string Read)[] ContactFields =
    [
        ("name", "name"), ("company", "company"), ("email", "emailaddr"), ("address-line-1", "address1"),
        ("address-line-2", "address2"), ("city", "city"), ("state", "state"), ("zipcode", "zip"),
        ("country", "country"), ("phone-cc", "telnocc"), ("phone", "telno"),
    ];

    private static readonly string[] RoleFields = ["reg-contact-id", "admin-contact-id", "tech-contact-id", "billing-contact-id"];

    private static readonly Dictionary<string, string> RecordWords = new()
    {
        ["ipv4"] = "A", ["ipv6"] = "AAAA", ["cname"] = "CNAME", ["mx"] = "MX", ["txt"] = "TXT", ["srv"] = "SRV", ["caa"] = "CAA",
    };

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _gate = new();
    private readonly List<(string Id, string Username)> _customers = [];
    private readonly List<HeldContact> _contacts = [];
    private readonly List<HeldOrder> _orders = [];
    private readonly List<Record> _records = [];
    private long _lastId = 1000;

    /// <summary>The orders held, oldest first.</summary>
    public IReadOnlyList<HeldOrder> Orders
    {
        get
        {
            lock (_gate)
            {
                return [.. _orders];
            }
        }
    }

    /// <summary>The contacts held, oldest first.</summary>
    public IReadOnlyList<HeldContact> Contacts
    {
        get
        {
            lock (_gate)
            {
                return [.. _contacts];
            }
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        bool read = request.Method == HttpMethod.Get;
        string text = read ? request.RequestUri!.Query.TrimStart('?') : await request.Content!.ReadAsStringAsync(ct);
        Fields fields = Fields.Parse(text);
        string path = request.RequestUri!.AbsolutePath;
        path = path[(path.IndexOf("/api/", StringComparison.Ordinal) + "/api/".Length)..];

        JsonNode answer;
        HttpStatusCode status = HttpStatusCode.OK;
        try
        {
            if (fields.One("auth-userid") != userId || fields.One("api-key") != apiKey)
            {
                throw new Refusal(Denied);
            }

            lock (_gate)
            {
                answer = Answer(path, read, fields);
            }
        }
        catch (Refusal refusal)
        {
            answer = new JsonObject { ["status"] = "ERROR", ["message"] = refusal.Message };
            status = HttpStatusCode.BadRequest;
        }

        return new HttpResponseMessage(status)
        {
            Content = new StringContent(answer.ToJsonString(), Encoding.UTF8, "application/json"),
            RequestMessage = request,
        };
    }

    private JsonNode Answer(string path, bool read, Fields fields)
    {
        if (DnsWrite().Match(path) is { Success: true } dns && !read)
        {
            string type = RecordWords.GetValueOrDefault(dns.Groups[2].Value) ?? throw new Refusal("Unknown record type");
            return ChangeRecord(dns.Groups[1].Value, type, fields);
        }

        return (path, read) switch
        {
            ("domains/search.json", true) => Page(fields, _orders.AsEnumerable().Reverse().Where(order => order.Name.Contains(fields.One("domain-name") ?? "", StringComparison.OrdinalIgnoreCase)), order => new JsonObject
            {
                ["entity.description"] = order.Name,
                ["orders.orderid"] = order.Id,
            }),
            ("domains/available.json", true) => Availability(fields),
            ("domains/details.json", true) => Details(OrderOf(fields)),
            ("customers/search.json", true) => Page(fields, _customers.Where(customer => customer.Username.Contains(fields.Need("username"), StringComparison.OrdinalIgnoreCase)), customer => new JsonObject
            {
                ["customer.username"] = customer.Username,
                ["customer.customerid"] = customer.Id,
            }),
            ("customers/signup.json", false) => SignUp(fields),
            ("contacts/search.json", true) => Page(fields, _contacts.Where(contact => contact.CustomerId == fields.Need("customer-id")
                && fields.Need("type") == "Contact" && fields.Need("status") == "Active"
                && string.Equals(contact.Details["emailaddr"], fields.Need("email"), StringComparison.OrdinalIgnoreCase)), ContactRow),
            ("contacts/add.json", false) => AddContact(fields),
            ("domains/customer-default-ns.json", true) => DefaultNameservers(fields),
            ("domains/register.json", false) => Register(fields),
            ("domains/transfer.json", false) => Transfer(fields),
            ("domains/cancel-transfer.json", false) => CancelTransfer(OrderOf(fields)),
            ("domains/renew.json", false) => Renew(OrderOf(fields), fields),
            ("domains/modify-ns.json", false) => Change(OrderOf(fields), order => order.Nameservers = Nameservers(fields)),
            ("domains/enable-theft-protection.json", false) => Change(OrderOf(fields), order => order.Lock = true),
            ("domains/disable-theft-protection.json", false) => Change(OrderOf(fields), order => order.Lock = false),
            ("domains/modify-privacy-protection.json", false) => Change(OrderOf(fields), order => order.Privacy = fields.Flag("protect-privacy")),
            ("domains/modify-auto-renewal-status.json", false) => Change(OrderOf(fields), order => order.AutoRenew = fields.Flag("auto-renew")),
            ("domains/modify-contact.json", false) => Change(OrderOf(fields), order => order.ContactIds = RoleContacts(order.CustomerId, fields)),
            ("dns/manage/search-records.json", true) => Page(fields, RecordsOf(fields.Need("domain-name"), fields.Need("type")), RecordRow),
            ("resellers/details.json", true) => new JsonObject { ["accountingcurrencysymbol"] = currency },
            ("products/details.json", true) => Products(product => new JsonObject { ["tldlist"] = new JsonArray([.. product.Tlds.Select(tld => JsonValue.Create(tld))]) }),
            ("products/reseller-cost-price.json", true) => Products(product => new JsonObject
            {
                ["addnewdomain"] = Prices(product.Register),
                ["addtransferdomain"] = Prices(product.Transfer),
                ["renewdomain"] = Prices(product.Renew),
            }),
            _ => throw new Refusal($"Unknown request: {(read ? "GET" : "POST")} {path}"),
        };
    }

    private static JsonObject Page<T>(Fields fields, IEnumerable<T> matches, Func<T, JsonObject> row)
    {
        int size = (int)fields.Number("no-of-records");
        int page = (int)fields.Number("page-no");
        List<T> all = matches.ToList();
        List<T> rows = all.Skip((page - 1) * size).Take(size).ToList();
        JsonObject answer = new() { ["recsonpage"] = rows.Count.ToString(CultureInfo.InvariantCulture), ["recsindb"] = all.Count.ToString(CultureInfo.InvariantCulture) };
        for (int index = 0; index < rows.Count; index++)
        {
            answer[(index + 1).ToString(CultureInfo.InvariantCulture)] = row(rows[index]);
        }

        return answer;
    }

    /// <summary>
    /// Only the first domain-name and tlds values are read, so each call checks a single name. Only
    /// orders held by this handler count as taken, so a name registered anywhere else reads as
    /// available; the registrar's own check can answer regthroughothers for such a name.
    /// </summary>
    private JsonObject Availability(Fields fields)
    {
        string name = fields.Need("domain-name") + "." + fields.Need("tlds");
        string status = LiveOrder(name) is null ? "available" : "regthroughus";
        return new JsonObject { [name.ToLowerInvariant()] = new JsonObject { ["status"] = status } };
    }

    /// <summary>
    /// No options field is read, so every call returns all the fields below; the registrar's
    /// details call takes an options list that names which groups to return.
    /// </summary>
    private JsonObject Details(HeldOrder order)
    {
        JsonObject details = new()
        {
            ["orderid"] = order.Id,
            ["domainname"] = order.Name,
            ["currentstatus"] = order.Status,
            ["recurring"] = Word(order.AutoRenew),
            ["isprivacyprotected"] = Word(order.Privacy),
            ["orderstatus"] = order.Lock ? new JsonArray("transferlock") : new JsonArray(),
            ["domsecret"] = order.AuthCode,
            ["customerid"] = order.CustomerId,
        };
        if (order.Expiry is { } expiry)
        {
            details["endtime"] = expiry.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        }

        for (int slot = 0; slot < order.Nameservers.Count; slot++)
        {
            details["ns" + (slot + 1)] = order.Nameservers[slot];
        }

        if (_contacts.Find(contact => contact.Id == order.ContactIds.FirstOrDefault()) is { } registrant)
        {
            details["registrantcontact"] = new JsonObject([.. registrant.Details.Select(detail => KeyValuePair.Create(detail.Key, (JsonNode?)detail.Value))]);
        }

        return details;
    }

    private JsonNode SignUp(Fields fields)
    {
        string username = fields.Need("username");
        foreach ((string write, _) in ContactFields.Where(field => field.Write is not ("email" or "address-line-2")))
        {
            fields.Need(write);
        }

        fields.Need("passwd");
        if (_customers.Exists(customer => string.Equals(customer.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            throw new Refusal("A customer with this username already exists");
        }

        string id = NextId();
        _customers.Add((id, username));
        return JsonValue.Create(long.Parse(id, CultureInfo.InvariantCulture));
    }

    private JsonNode AddContact(Fields fields)
    {
        string customerId = CustomerOf(fields);
        fields.Need("type");
        HeldContact contact = new(NextId(), customerId, ContactDetails(fields));
        _contacts.Add(contact);
        return JsonValue.Create(long.Parse(contact.Id, CultureInfo.InvariantCulture));
    }

    private JsonObject DefaultNameservers(Fields fields)
    {
        CustomerOf(fields);
        JsonObject answer = [];
        for (int slot = 0; slot < defaultNameservers.Count; slot++)
        {
            answer["ns" + (slot + 1)] = defaultNameservers[slot];
        }

        return answer;
    }

    /// <summary>
    /// No invoice-option is read and no account balance is kept, so a registration here is never
    /// refused for lack of funds, as it can be at the registrar.
    /// </summary>
    private JsonObject Register(Fields fields)
    {
        int years = (int)fields.Number("years");
        if (years < 1)
        {
            throw new Refusal("Invalid number of years");
        }

        HeldOrder order = NewOrder(fields);
        // The registrar keeps times in whole seconds.
        order.Expiry = DateTimeOffset.FromUnixTimeSeconds(_time.GetUtcNow().AddYears(years).ToUnixTimeSeconds());
        order.AuthCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 12);
        order.Nameservers = Nameservers(fields);
        return new JsonObject { ["entityid"] = order.Id, ["description"] = order.Name };
    }

    private JsonObject Transfer(Fields fields)
    {
        string authCode = fields.Need("auth-code");
        HeldOrder order = NewOrder(fields);
        order.Status = "InActive";
        order.AuthCode = authCode;
        return new JsonObject { ["entityid"] = order.Id, ["description"] = order.Name };
    }

    private HeldOrder NewOrder(Fields fields)
    {
        string name = fields.Need("domain-name").ToLowerInvariant();
        if (LiveOrder(name) is not null)
        {
            throw new Refusal($"Domain {name} is already held");
        }

        string customerId = CustomerOf(fields);
        HeldOrder order = new(NextId(), name, customerId)
        {
            ContactIds = RoleContacts(customerId, fields),
            Privacy = fields.Flag("purchase-privacy"),
            AutoRenew = fields.Flag("auto-renew"),
        };
        _orders.Add(order);
        return order;
    }

    private static JsonObject CancelTransfer(HeldOrder order)
    {
        if (order.Status != "InActive")
        {
            throw new Refusal("No transfer is waiting on this order");
        }

        order.Status = "Deleted";
        return new JsonObject { ["status"] = "Success" };
    }

    private static JsonObject Renew(HeldOrder order, Fields fields)
    {
        int years = (int)fields.Number("years");
        if (order.Expiry is not { } expiry || years < 1 || fields.Number("exp-date") != expiry.ToUnixTimeSeconds())
        {
            throw new Refusal("The expiry date given is not the order's");
        }

        order.Expiry = expiry.AddYears(years);
        order.AutoRenew = fields.Flag("auto-renew");
        return new JsonObject { ["entityid"] = order.Id, ["actionstatus"] = "Success" };
    }

    private static JsonObject Change(HeldOrder order, Action<HeldOrder> change)
    {
        if (order.Status is not ("Active" or "InActive"))
        {
            throw new Refusal("The order is not in service");
        }

        change(order);
        return new JsonObject { ["entityid"] = order.Id, ["actionstatus"] = "Success" };
    }

    private JsonObject ChangeRecord(string action, string type, Fields fields)
    {
        string name = fields.Need("domain-name");
        string host = fields.Need("host");
        string value = fields.Need(action == "update" ? "current-value" : "value");
        int held = _records.FindIndex(record => record.Name == name && record.Type == type && record.Host == host && (type == "TXT" ? record.Value == value : string.Equals(record.Value.TrimEnd('.'), value.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)));
        int? ttl = fields.One("ttl") is null ? null : (int)fields.Number("ttl");
        int? priority = fields.One("priority") is null ? null : (int)fields.Number("priority");
        switch (action)
        {
            case "add" when held < 0:
                _records.Add(new Record(name, type, host, value, ttl, priority));
                break;
            case "update" when held >= 0:
                Record current = _records[held];
                _records[held] = current with { Value = fields.Need("new-value"), Ttl = ttl ?? current.Ttl, Priority = priority ?? current.Priority };
                break;
            case "delete" when held >= 0:
                _records.RemoveAt(held);
                break;
            default:
                throw new Refusal(held < 0 ? "The record does not exist" : "The record already exists");
        }

        return new JsonObject { ["status"] = "Success" };
    }

    private IEnumerable<Record> RecordsOf(string name, string type)
        => _records.Where(record => record.Name == name && record.Type == type);

    private JsonObject Products(Func<ProductPrices, JsonObject> describe)
        => new([.. products.Select(product => KeyValuePair.Create(product.Key, (JsonNode?)describe(product.Value)))]);

    private static JsonObject Prices(IReadOnlyDictionary<int, decimal> prices)
        => new([.. prices.Select(price => KeyValuePair.Create(
            price.Key.ToString(CultureInfo.InvariantCulture),
            (JsonNode?)price.Value.ToString("0.00", CultureInfo.InvariantCulture)))]);

    private static JsonObject ContactRow(HeldContact contact)
    {
        JsonObject row = new() { ["entity.entityid"] = contact.Id };
        foreach ((string key, string value) in contact.Details)
        {
            row["contact." + key] = value;
        }

        return row;
    }

    private static JsonObject RecordRow(Record record)
    {
        JsonObject row = new() { ["host"] = record.Host, ["value"] = record.Value };
        if (record.Ttl is { } ttl)
        {
            row["timetolive"] = ttl.ToString(CultureInfo.InvariantCulture);
        }

        if (record.Priority is { } priority)
        {
            row["priority"] = priority.ToString(CultureInfo.InvariantCulture);
        }

        return row;
    }

    private static Dictionary<string, string> ContactDetails(Fields fields)
    {
        Dictionary<string, string> details = [];
        foreach ((string write, string read) in ContactFields)
        {
            details[read] = write == "address-line-2" ? fields.One(write) ?? "" : fields.Need(write);
        }

        return details;
    }

    private string[] RoleContacts(string customerId, Fields fields)
    {
        string[] ids = [.. RoleFields.Select(fields.Need)];
        if (!ids.All(id => _contacts.Exists(contact => contact.Id == id && contact.CustomerId == customerId)))
        {
            throw new Refusal("A contact is not the customer's");
        }

        return ids;
    }

    private static List<string> Nameservers(Fields fields) => [.. fields.All("ns")];

    private HeldOrder? LiveOrder(string name)
        => _orders.Find(order => order.Status != "Deleted" && string.Equals(order.Name, name, StringComparison.OrdinalIgnoreCase));

    private HeldOrder OrderOf(Fields fields)
        => _orders.Find(order => order.Id == fields.Need("order-id")) ?? throw new Refusal("Invalid order-id");

    private string CustomerOf(Fields fields)
        => _customers.Find(customer => customer.Id == fields.Need("customer-id")).Id ?? throw new Refusal("Invalid customer-id");

    private string NextId() => (++_lastId).ToString(CultureInfo.InvariantCulture);

    private static string Word(bool value) => value ? "true" : "false";

    [GeneratedRegex("^dns/manage/(add|update|delete)-([a-z0-9]+)-record\\.json$")]
    private static partial Regex DnsWrite();

    private sealed record Record(string Name, string Type, string Host, string Value, int? Ttl, int? Priority);

    private sealed class Refusal(string message) : Exception(message);

    /// <summary>The fields of a query or a form, in the order they came.</summary>
    private sealed class Fields(List<KeyValuePair<string, string>> pairs)
    {
        public static Fields Parse(string text) => new([.. text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            string[] parts = pair.Split('=', 2);
            return KeyValuePair.Create(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : "");
        })]);

        public string? One(string name) => pairs.Find(pair => pair.Key == name).Value;

        public string Need(string name) => One(name) is { Length: > 0 } value ? value : throw new Refusal($"Required parameter missing: {name}");

        public IEnumerable<string> All(string name) => pairs.Where(pair => pair.Key == name).Select(pair => pair.Value);

        public long Number(string name) => long.TryParse(Need(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
            ? number
            : throw new Refusal($"{name} is not a number");

        public bool Flag(string name) => Need(name) switch
        {
            "true" => true,
            "false" => false,
            _ => throw new Refusal($"{name} is not true or false"),
        };

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }
}
