// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Enums): only what the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a registrar refused an operation.</summary>
public enum RegistrarRefusalReason
{
    Unknown,
    NotConfigured,
    Unauthorized,
    InvalidDomain,
    InvalidTerm,
    InvalidContact,
    InvalidNameservers,
    InvalidEppCode,
    InvalidDnsRecord,
    NotInService,
}

/// <summary>What an operation came to.</summary>
public enum PanelOperationOutcome
{
    Done,
    AlreadyDone,
    NotFound,
    Refused,
}

/// <summary>What a connection test came to.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    NotConfigured,
    Unreachable,
    Refused,
}

/// <summary>The DNS record types the host knows.</summary>
public enum RegistrarDnsRecordType
{
    A,
    Aaaa,
    Cname,
    Mx,
    Txt,
    Ns,
    Srv,
    Caa,
}
