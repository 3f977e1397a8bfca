/*
 * Connects a native photo engine to a managed application host. DalvaDexEngineSite creates a
 * native site proxy around itself, passes that proxy to the engine it creates, and answers each
 * engine callback by forwarding it to an IDalvaDexAppProperty, copying strings into native char
 * buffers where text is requested. The engine site also hands out the engine's out-focus,
 * simple-adjust and pixel-remover tool pointers, which the three small site classes capture once
 * at construction. Tool sites must therefore be built while the engine site is live, and disposing
 * the engine site releases the engine and then destroys the proxy.
 */
namespace BrateLix {
  #region IDalvaDexEngineSite
  /// <summary>
  /// Implemented by DalvaDexEngineSite, whose instance is handed to the native site proxy; text is
  /// fetched in two steps, a length query and then a fill into a caller-supplied char buffer.
  /// </summary>
  public interface IDalvaDexEngineSite {
    
    void Update(
                int flag
    );
    
    int GetActiveWorkspace();
    
    int GetTransparentCursorPathLength();
    
    /// <summary>
    /// The implementation treats length as the character count without terminator and writes into a
    /// buffer of length + 1 chars, so length should come from GetTransparentCursorPathLength.
    /// </summary>
    unsafe void GetTransparentCursorPath(
                int length, 
                char* path
    );
    
    /// <summary>
    /// A viewType of 0 selects the "before" label; every other value selects the "after" label.
    /// </summary>
    int GetLabelTextLength(
                    int viewType
    );
    
    unsafe void GetText(
                int viewType, 
                int length, 
                char* label
    );
    
    void UpdateFileInfo(
                    int width, 
                    int height
    );
    
    void UpdateCurrentPositionAndColor(
                    int ptCurrentPosX, 
                    int ptCurrentPosY, 
                    int clrPixel
    );
    
    void UpdateZoomPreview(
                    System.IntPtr hdc, 
                    int width, 
                    int height
    );
    
    void UpdateRGBAPreview(
                        System.IntPtr img
    );
    
    /// <summary>
    /// The bool is marshalled as a single byte for the native caller.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    bool GetIsRotating();
    
    void SimpleAdjustProgressDlg(
                        int pos
    );
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    bool StartPixelRemoverProgressDlg(
                        System.IntPtr p, 
                        System.IntPtr pAlphaMask, 
                        int x, 
                        int y, 
                        int width, 
                        int height, 
                        int stride
    );
    
    void PixelRemoverProgressDlg(
                        int pos
    );
  }
  #endregion
  
  #region IDalvaDexAppProperty
  /// <summary>
  /// Host-side counterpart that returns managed strings instead of filling buffers; labels are
  /// looked up by key through GetString and GetStringLength.
  /// </summary>
  public interface IDalvaDexAppProperty {
    
    void Update(
                    int flag
    );
    
    /// <summary>
    /// The engine site only asks for the keys "IDS_Before" and "IDS_After".
    /// </summary>
    string GetString(
                    string key
    );
    
    int GetStringLength(
                    string key
    );
    
    int GetActiveWorkspace();
    
    string GetTransparentCursorPath();
    
    int GetTransparentCursorPathLength();
    
    void UpdateFileInfo(
                    int width, 
                    int height
    );
    
    void UpdateCurrentPositionAndColor(
                    int ptCurrentPosX, 
                    int ptCurrentPosY, 
                    int clrPixel
    );
    
    void UpdateZoomPreview(
                    System.IntPtr hdc, 
                    int width, 
                    int height
    );
    
    void UpdateRGBAPreview(
                        System.IntPtr img
    );
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    bool GetIsRotating();
    
    void SimpleAdjustProgressDlg(
                        int pos
    );
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    bool StartPixelRemoverProgressDlg(
                        System.IntPtr p, 
                        System.IntPtr pAlphaMask, 
                        int x, 
                        int y, 
                        int width, 
                        int height, 
                        int stride
    );
    
    void PixelRemoverProgressDlg(
                        int pos
    );
  }
  #endregion
  
  #region DalvaDexOutFocusSite
  public class DalvaDexOutFocusSite : System.IDisposable {
    
    /// <summary>
    /// Tool pointer taken from the engine; this class makes no native call to release it.
    /// </summary>
    private unsafe IPhotoOutFocusTool* m_native;
    
    public unsafe DalvaDexOutFocusSite(
        DalvaDexEngineSite site) {
        // Dereferences the engine site's engine pointer, so the engine site must not have been
        // released yet.
        m_native = site.GetOutFocusEngine();
    }
    
    private unsafe void Release() {
        m_native = null;
    }
    
    /// <summary>
    /// Disposing only drops the pointer; with disposing false nothing is changed.
    /// </summary>
    protected virtual unsafe void Dispose(
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing
    ) {
        if (disposing) {
            m_native = null;
        }
    }
    
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
  }
  #endregion
  
  #region DalvaDexSimpleAdjustSite
  public class DalvaDexSimpleAdjustSite : System.IDisposable {
    
    /// <summary>
    /// Tool pointer taken from the engine; only cleared, never released, by this class.
    /// </summary>
    private unsafe IPhotoSimpleAdjustTool* m_native;
    
    public unsafe DalvaDexSimpleAdjustSite(
        DalvaDexEngineSite site) {
        // Requires a live engine site, since the call goes through its engine pointer.
        m_native = site.GetSimpleAdjustEngine();
    }
    
    private unsafe void Release() {
        m_native = null;
    }
    
    protected virtual void Dispose(
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing
    ) {
        if (disposing) {
            this.Release();
        }
    }
    
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
  }
  #endregion
  
  #region DalvaDexPixelRemoverSite
  /// <summary>
  /// Same shape as the other tool sites: capture the tool pointer on construction, clear it on
  /// dispose.
  /// </summary>
  public class DalvaDexPixelRemoverSite : System.IDisposable {
    
    private unsafe IPhotoPixelRemoverTool* m_native;
    
    public unsafe DalvaDexPixelRemoverSite(
        DalvaDexEngineSite site) {
        m_native = site.GetPixelRemoverEngine();
    }
    
    private unsafe void Release() {
        m_native = null;
    }
    
    protected virtual void Dispose(
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing
    ) {
        if (disposing) {
            this.Release();
        }
    }
    
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
  }
  #endregion
  
  #region DalvaDexEngineSite
  public class DalvaDexEngineSite : IDalvaDexEngineSite, System.IDisposable {
    
    /// <summary>
    /// Engine created in the constructor; null after Release.
    /// </summary>
    private unsafe IPhotoEngine* m_native;
    
    /// <summary>
    /// Native proxy wrapping this instance; the engine holds it for its callbacks.
    /// </summary>
    private unsafe DalvaDexEngineSiteProxy* m_nativeSiteProxy;
    
    /// <summary>
    /// Every forwarding method below calls through this host object.
    /// </summary>
    private IDalvaDexAppProperty m_property;
    
    /// <summary>
    /// The site proxy is made first and handed to the engine; Release tears them down in the
    /// reverse order.
    /// </summary>
    public unsafe DalvaDexEngineSite(
        IDalvaDexAppProperty property) {
        m_property = property;
        // The proxy must exist before the engine, because the engine is created with it and routes
        // its callbacks back here.
        m_nativeSiteProxy = NativeMethods.CreateDalvaDexEngineSiteProxy(this);
        m_native = NativeMethods.CreatePhotoEngine(m_nativeSiteProxy);
    }
    
    public unsafe IPhotoOutFocusTool* GetOutFocusEngine() {
        // Returns a pointer owned through the engine; calling after Release dereferences null.
        return m_native->GetOutFocusTool();
    }
    
    public unsafe IPhotoSimpleAdjustTool* GetSimpleAdjustEngine() {
        return m_native->GetSimpleAdjustTool();
    }
    
    public unsafe IPhotoPixelRemoverTool* GetPixelRemoverEngine() {
        return m_native->GetPixelRemoverTool();
    }
    
    private void ReleaseOnDispose() {
        this.Release();
    }
    
    private unsafe void Release() {
        // Cleared first, so callbacks must not arrive after Release: the forwarding methods would
        // throw NullReferenceException.
        this.m_property = null;
        
        IPhotoEngine* engine = m_native;
        // The null checks make a second Release a no-op for engine and proxy.
        if ( engine != null) {
            // The engine goes before the proxy because it was given the proxy and may still call
            // through it until released.
            NativeMethods.ReleasePhotoEngine(engine);
            m_native = null;
        }
        DalvaDexEngineSiteProxy* proxy = m_nativeSiteProxy;
        if ( proxy != null) {
            // The proxy is first destroyed through the native helper and then its memory is
            // deleted.
            NativeMethods.DestroyDalvaDexEngineSiteProxy(proxy);
            NativeMethods.delete(proxy);
            m_nativeSiteProxy = null;
        }
    }
    
    public virtual void Update(
                    int flag
    ) {
        this.m_property.Update(flag);
    }
    
    public virtual int GetActiveWorkspace() {
        return this.m_property.GetActiveWorkspace();
    }
    
    public virtual int GetTransparentCursorPathLength() {
        return this.m_property.GetTransparentCursorPathLength();
    }
    
    public virtual unsafe void GetTransparentCursorPath(
                    int length, 
                    char* path) {
        // StringToHGlobalUni makes a zero-terminated UTF-16 copy in unmanaged memory; it is freed
        // right after the copy.
        System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(this.m_property.GetTransparentCursorPath());
        char* source = (char*)hglobal.ToPointer();
        // Capacity is length + 1 to hold the terminator: for a length of 12 the destination is
        // treated as 13 chars, 12 for the path and one for the null.
        NativeMethods.wcscpy_s(path, (uint)(length + 1), source);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(hglobal);
    }
    
    public virtual int GetLabelTextLength(
                    int viewType) {
        string key;
        // viewType 0 maps to "IDS_Before"; 1, 2 or -1 all map to "IDS_After".
        if ( viewType==0) {
          key = "IDS_Before";
            }
        else {
          key = "IDS_After";
            }
        return this.m_property.GetStringLength(key);
    }
    
    public virtual unsafe void GetText(
                    int viewType, 
                    int length, 
                    char* label) {
        // Uses the same key choice as GetLabelTextLength, so the length returned there matches the
        // text copied here.
        string key;
        if ( viewType==0) {
          key = "IDS_Before";
            }
        else {
          key = "IDS_After";
            }
        // Same copy-then-free pattern as GetTransparentCursorPath; the label must fit in length +
        // 1 chars.
        System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(this.m_property.GetString(key));
        char* source = (char*)hglobal.ToPointer();
        NativeMethods.wcscpy_s(label, (uint)(length + 1), source);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(hglobal);
    }
    
    public virtual void UpdateFileInfo(
                    int width, 
                    int height) {
        // This and the following update methods pass their arguments to the host unchanged.
        this.m_property.UpdateFileInfo(width, height);
    }
    
    public virtual void UpdateCurrentPositionAndColor(
                    int ptCurrentPosX, 
                    int ptCurrentPosY, 
                    int clrPixel) {
        this.m_property.UpdateCurrentPositionAndColor(ptCurrentPosX, ptCurrentPosY, clrPixel);
    }
    
    public virtual void UpdateZoomPreview(
                    System.IntPtr hdc, 
                    int width, 
                    int height) {
        // The device-context handle is forwarded as-is; the host draws into it during the call.
        this.m_property.UpdateZoomPreview(hdc, width, height);
    }
    
    public virtual void UpdateRGBAPreview(
                        System.IntPtr img) {
        this.m_property.UpdateRGBAPreview(img);
    }
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    public virtual bool GetIsRotating() {
        // The host's answer goes back to the native caller as a one-byte bool.
        return this.m_property.GetIsRotating();
    }
    
    public virtual void SimpleAdjustProgressDlg(
                        int pos) {
        this.m_property.SimpleAdjustProgressDlg(pos);
    }
    
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    public virtual bool StartPixelRemoverProgressDlg(
                        System.IntPtr p, 
                        System.IntPtr pAlphaMask, 
                        int x, 
                        int y, 
                        int width, 
                        int height, 
                        int stride) {
        // Pixel and alpha-mask pointers, the rectangle and the stride reach the host unchanged;
        // its bool result is returned to the engine.
        return this.m_property.StartPixelRemoverProgressDlg(p, pAlphaMask, x, y, width, height, stride);
    }
    
    public virtual void PixelRemoverProgressDlg(
                        int pos) {
        // Reports progress of the pixel remover run started above.
        this.m_property.PixelRemoverProgressDlg(pos);
    }
    
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
    protected virtual void Dispose(
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing
    ) {
        // Both branches end in Release, so the managed and the finalizer-style paths tear down
        // engine and proxy the same way.
        if (disposing) {
            this.ReleaseOnDispose();
        }
        else {
            this.Release();
        }
    }
    
    /// <summary>
    /// Standard dispose pattern: release now and tell the garbage collector not to finalize this
    /// object.
    /// </summary>
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
  }
  #endregion
}
