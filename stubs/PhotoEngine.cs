// Stand-in for the native photo engine, which these machines don't have: it keeps its site proxy
// and one tool of each kind for its lifetime, and does no image work.
namespace BrateLix {
  #region IPhotoOutFocusTool
  public struct IPhotoOutFocusTool {
  }
  #endregion
  
  #region IPhotoSimpleAdjustTool
  public struct IPhotoSimpleAdjustTool {
  }
  #endregion
  
  #region IPhotoPixelRemoverTool
  public struct IPhotoPixelRemoverTool {
  }
  #endregion
  
  #region IPhotoEngine
  public unsafe struct IPhotoEngine {
    
    internal DalvaDexEngineSiteProxy* m_site;
    
    private IPhotoOutFocusTool m_outFocus;
    
    private IPhotoSimpleAdjustTool m_simpleAdjust;
    
    private IPhotoPixelRemoverTool m_pixelRemover;
    
    // The engine lives in unmanaged memory, so a pointer to one of its tools stays valid until
    // ReleasePhotoEngine.
    public IPhotoOutFocusTool* GetOutFocusTool() {
        return (IPhotoOutFocusTool*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref m_outFocus);
    }
    
    public IPhotoSimpleAdjustTool* GetSimpleAdjustTool() {
        return (IPhotoSimpleAdjustTool*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref m_simpleAdjust);
    }
    
    public IPhotoPixelRemoverTool* GetPixelRemoverTool() {
        return (IPhotoPixelRemoverTool*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref m_pixelRemover);
    }
  }
  #endregion
  
  #region NativeMethods
  internal static unsafe partial class NativeMethods {
    
    internal static IPhotoEngine* CreatePhotoEngine(
                    DalvaDexEngineSiteProxy* site) {
        IPhotoEngine* engine = (IPhotoEngine*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(IPhotoEngine)).ToPointer();
        *engine = new IPhotoEngine();
        engine->m_site = site;
        return engine;
    }
    
    internal static void ReleasePhotoEngine(
                    IPhotoEngine* engine) {
        System.Runtime.InteropServices.Marshal.FreeHGlobal(new System.IntPtr(engine));
    }
  }
  #endregion
}
