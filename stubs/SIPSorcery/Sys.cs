// Stand-in for SIPSorcery's SIPSorcery.Sys namespace (SIPSorcery is not served here). The 004 P2P code
// imports the namespace but uses none of its types; this type only makes the namespace exist.
namespace SIPSorcery.Sys;

internal static class NamespaceAnchor { }
