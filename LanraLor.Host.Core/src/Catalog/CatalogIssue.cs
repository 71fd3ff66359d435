/*
 * Describes why a module was rejected from the catalog: a code for the failed check, the module,
 * panel, tool or command identity that failed it, and a readable message. The identity and message
 * must not be null.
 */
using System;
using LanraLor.Host.Core.Discovery;

namespace LanraLor.Host.Core.Catalog
{
    public enum CatalogIssueCode
    {
        IncompatibleHostApi,
        UnsupportedCivil3DRelease,
        DuplicateModuleId,
        DuplicateToolId,
        DuplicateGlobalCommand,
        ConflictingPanelMetadata
    }

    public sealed class CatalogIssue
    {
        public CatalogIssue(CatalogIssueCode code, string identity, string message)
        {
            Code = code;
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        public CatalogIssueCode Code { get; }

        public string Identity { get; }

        public string Message { get; }
    }
}
