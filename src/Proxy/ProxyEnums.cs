/*
 * Enumerations for proxying: the protocols a proxy can carry, TLS versions, session storage kinds
 * and proxy types.
 */
namespace TorroZo.Common.Kortex.Proxy;

public enum ProtocolType
{
    Tcp,
    Udp,
    Http,
    Https,
    Http2,
    Http3,
    Smtp,
    Smtps,
    Imap,
    Imaps,
    Pop3,
    Pop3s,
    Ftp,
    Ftps,
    Sftp,
    Ssh,
    Telnet,
    Mysql,
    Postgresql,
    SqlServer
}

public enum TlsVersion
{
    Tls12,
    Tls13
}

public enum SessionStorageType
{
    Memory
}

public enum ProxyType
{
}
