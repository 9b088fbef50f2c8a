namespace mshtml {
    using System.Runtime.InteropServices;

    /// <summary>
    /// The embedded interop form of mshtml's event object, matched by its GUID and name like the
    /// delegate that takes it.
    /// </summary>
    [ComImport, Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml.IHTMLEventObj")]
    public interface IHTMLEventObj {
    }
}
