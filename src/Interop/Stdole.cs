// The OLE picture interface that pictures are handed to the environment as.
using System.Runtime.InteropServices;

namespace CalsaFen.Interop.Stdole
{
    [ComImport, Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPictureDisp
    {
    }
}
