namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

// The four contact entities a domain is registered with.
public sealed record ResellerClubContactIds(string Registrant, string Administrative, string Technical, string Billing);
