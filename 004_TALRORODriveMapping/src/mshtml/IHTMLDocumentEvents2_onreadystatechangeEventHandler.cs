/*
 * Handler delegate for the document's readystatechange event, which receives the event object as a
 * COM interface.
 */
namespace mshtml {
    using System.Security.Permissions;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// TypeIdentifier makes the runtime treat this type as equivalent to any embedded interop type
    /// with the same GUID and name.
    /// </summary>
    [TypeIdentifierAttribute("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml.HTMLDocumentEvents2_onreadys" +
        "tatechangeEventHandler")]
    public delegate void HTMLDocumentEvents2_onreadystatechangeEventHandler([InAttribute()] [MarshalAsAttribute(UnmanagedType.Interface)] IHTMLEventObj pEvtObj);
}
