/*
 * Declares loading the server catalog and resolving the active server entry from fallback
 * connection options.
 */
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public interface IServerCatalogResolver
{
    ServerCatalogDocument Load();
    ServerCatalogEntry ResolveActiveServer(ServerConnectionOptions fallback);
}
