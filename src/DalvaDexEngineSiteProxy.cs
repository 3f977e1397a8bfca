namespace BrateLix {
  #region DalvaDexEngineSiteProxy
  /// <summary>
  /// The native-side site that the engine is handed. It lives in unmanaged memory, since the
  /// engine site keeps a pointer to it, and reaches the managed site through a GCHandle.
  /// </summary>
  internal struct DalvaDexEngineSiteProxy {
    
    internal System.Runtime.InteropServices.GCHandle m_site;
  }
  #endregion
  
  #region NativeMethods
  /// <summary>
  /// The module's global functions: the site proxy's creation and its destructor.
  /// </summary>
  internal static unsafe partial class NativeMethods {
    
    internal static DalvaDexEngineSiteProxy* CreateDalvaDexEngineSiteProxy(
                    DalvaDexEngineSite site) {
        DalvaDexEngineSiteProxy* proxy = (DalvaDexEngineSiteProxy*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(DalvaDexEngineSiteProxy)).ToPointer();
        proxy->m_site = System.Runtime.InteropServices.GCHandle.Alloc(site);
        return proxy;
    }
    
    /// <summary>
    /// The proxy's destructor frees only the handle; the memory itself goes with delete.
    /// </summary>
    internal static void DestroyDalvaDexEngineSiteProxy(
                    DalvaDexEngineSiteProxy* proxy) {
        proxy->m_site.Free();
    }
  }
  #endregion
}
