// Stand-in for the C runtime's functions that the engine site calls, which .NET on this platform
// does not offer: wcscpy_s and delete.
namespace BrateLix {
  #region NativeMethods
  internal static unsafe partial class NativeMethods {
    
    private const int ERANGE = 34;
    
    /// <summary>
    /// Copies src with its terminator when it fits in size chars; otherwise leaves dest empty,
    /// writes nothing past size chars and returns ERANGE.
    /// </summary>
    internal static int wcscpy_s(
                    char* dest, 
                    uint size, 
                    char* src) {
        uint length = 0;
        while (src[length] != '\0') {
            length++;
        }
        if (length >= size) {
            if (size != 0) {
                dest[0] = '\0';
            }
            return ERANGE;
        }
        for (uint i = 0; i <= length; i++) {
            dest[i] = src[i];
        }
        return 0;
    }
    
    internal static void delete(
                    void* p) {
        System.Runtime.InteropServices.Marshal.FreeHGlobal(new System.IntPtr(p));
    }
  }
  #endregion
}
