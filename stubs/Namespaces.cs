// Stand-in for the platform (host): namespaces that src/ imports and takes no type from. A
// namespace exists only where a type is declared in it, so each holds an empty marker.
namespace Kingdee.BOS.Msg { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.LicenseValidate { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Scripting.Compiler { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Workflow.Constants { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.LocaleValueDomainModel { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Workflow.Elements.Diagram { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.ParticipantMember { internal static class NamespaceMarker { } }
