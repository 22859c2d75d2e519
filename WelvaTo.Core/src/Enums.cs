/*
 * Shared enums for proxy mode, proxy authentication and SMB firewall rule handling.
 */
namespace WelvaTo.Core;

public enum ProxyAuthMode
{
    None = 0,
    Basic = 1,
    Ntlm = 2
}

public enum ProxyMode
{
    None = 0,
    System = 1,
    Custom = 2
}

public enum SmbFirewallRuleMode
{
    Disabled = 0,
    Temporary = 1,
    Permanent = 2
}
