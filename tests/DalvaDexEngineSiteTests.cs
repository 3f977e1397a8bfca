/*
 * Tests DalvaDexEngineSite against RecordingProperty, which logs every notification in Calls and
 * returns answers the test sets. Each test builds a site, drives it as the engine would, and then
 * checks the logged calls or the returned values. Buffers are filled with 'x' beforehand, so the
 * checks show exactly which chars were written. Native reads the sites' private pointer fields by
 * reflection, which lets the tests follow their lifetimes.
 */
namespace BrateLix.Tests {
  #region RecordingProperty
  /// <summary>
  /// The test's own application: records each call with its values and gives set answers.
  /// </summary>
  public class RecordingProperty : IDalvaDexAppProperty {
    
    /// <summary>
    /// Calls are kept in arrival order, and the tests compare the whole list. An extra call or a
    /// reordered call fails the test.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Calls = new System.Collections.Generic.List<string>();
    
    public string CursorPath = "/cursors/clear.cur";
    
    public int Workspace;
    
    public bool Rotating;
    
    public bool StartAnswer;
    
    public void Update(int flag) { Calls.Add("Update " + flag); }
    
    /// <summary>
    /// Unknown keys get null. A request for any other key would then throw inside GetStringLength,
    /// so the label tests also check which key each view type asks for.
    /// </summary>
    public string GetString(string key) { return key == "IDS_Before" ? "Before" : key == "IDS_After" ? "After!" : null; }
    
    public int GetStringLength(string key) { return this.GetString(key).Length; }
    
    public int GetActiveWorkspace() { return Workspace; }
    
    public string GetTransparentCursorPath() { return CursorPath; }
    
    public int GetTransparentCursorPathLength() { return CursorPath.Length; }
    
    public void UpdateFileInfo(int width, int height) { Calls.Add("UpdateFileInfo " + width + " " + height); }
    
    public void UpdateCurrentPositionAndColor(int x, int y, int clrPixel) { Calls.Add("UpdateCurrentPositionAndColor " + x + " " + y + " " + clrPixel); }
    
    public void UpdateZoomPreview(System.IntPtr hdc, int width, int height) { Calls.Add("UpdateZoomPreview " + hdc + " " + width + " " + height); }
    
    public void UpdateRGBAPreview(System.IntPtr img) { Calls.Add("UpdateRGBAPreview " + img); }
    
    public bool GetIsRotating() { return Rotating; }
    
    public void SimpleAdjustProgressDlg(int pos) { Calls.Add("SimpleAdjustProgressDlg " + pos); }
    
    public bool StartPixelRemoverProgressDlg(System.IntPtr p, System.IntPtr pAlphaMask, int x, int y, int width, int height, int stride) {
        Calls.Add("StartPixelRemoverProgressDlg " + p + " " + pAlphaMask + " " + x + " " + y + " " + width + " " + height + " " + stride);
        return StartAnswer;
    }
    
    public void PixelRemoverProgressDlg(int pos) { Calls.Add("PixelRemoverProgressDlg " + pos); }
  }
  #endregion
  
  #region DalvaDexEngineSiteTests
  public unsafe class DalvaDexEngineSiteTests {
    
    /// <summary>
    /// The field holds a pointer, which reflection returns boxed. Pointer.Unbox turns it back into
    /// a void* so it can be compared with null or with other pointers.
    /// </summary>
    private static void* Native(object site, string field = "m_native") {
        return System.Reflection.Pointer.Unbox(site.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(site));
    }
    
    /// <summary>
    /// NoInlining keeps the site's strong reference inside this frame, so after the method returns
    /// only the WeakReference refers to the site.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static System.WeakReference StartAndDispose(RecordingProperty property) {
        DalvaDexEngineSite site = new DalvaDexEngineSite(property);
        site.Update(1);
        Xunit.Assert.True(Native(site) != null && Native(site, "m_nativeSiteProxy") != null);
        site.Dispose();
        Xunit.Assert.True(Native(site) == null && Native(site, "m_nativeSiteProxy") == null);
        // A second Dispose must not throw once both pointers are already null.
        site.Dispose();
        // After Dispose, a notification fails with NullReferenceException instead of reaching the
        // property. That is why Calls later holds only "Update 1".
        Xunit.Assert.Throws<System.NullReferenceException>(() => site.Update(2));
        return new System.WeakReference(site);
    }
    
    [Xunit.Fact]
    public void StartAndReleaseFreesEngineAndProxyOnce() {
        RecordingProperty property = new RecordingProperty();
        System.WeakReference site = StartAndDispose(property);
        Xunit.Assert.Equal(new[] { "Update 1" }, property.Calls);
        // The proxy's handle is freed, so nothing keeps the site alive.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        // If the site is still alive at this point, something (such as an unfreed GCHandle) is
        // still rooting it.
        Xunit.Assert.False(site.IsAlive);
    }
    
    [Xunit.Fact]
    public void NotificationsReachThePropertyWithTheEnginesValues() {
        RecordingProperty property = new RecordingProperty();
        // The using block disposes the site before the assertion, so the check also shows that
        // Dispose adds no calls of its own.
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(property)) {
            site.Update(3);
            site.UpdateFileInfo(640, 480);
            site.UpdateCurrentPositionAndColor(5, 7, 0x336699);
            site.UpdateZoomPreview((System.IntPtr)11, 64, 48);
            site.UpdateRGBAPreview((System.IntPtr)13);
        }
        // Here 3368601 is 0x336699 in decimal: 0x33 × 65536 + 0x66 × 256 + 0x99 = 3342336 + 26112
        // + 153. The value reaches the property unchanged.
        Xunit.Assert.Equal(new[] { "Update 3", "UpdateFileInfo 640 480", "UpdateCurrentPositionAndColor 5 7 3368601", "UpdateZoomPreview 11 64 48", "UpdateRGBAPreview 13" }, property.Calls);
    }
    
    [Xunit.Fact]
    public void QueriesReturnThePropertysAnswers() {
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(new RecordingProperty { Workspace = 4, Rotating = true })) {
            Xunit.Assert.Equal(4, site.GetActiveWorkspace());
            Xunit.Assert.True(site.GetIsRotating());
        }
    }
    
    [Xunit.Fact]
    public void ProgressIsPassedOnAndStartAnswered() {
        RecordingProperty property = new RecordingProperty { StartAnswer = true };
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(property)) {
            site.SimpleAdjustProgressDlg(40);
            // The property's answer (StartAnswer set to true) must come back through the site, and
            // all seven arguments must arrive in order.
            Xunit.Assert.True(site.StartPixelRemoverProgressDlg((System.IntPtr)1, (System.IntPtr)2, 3, 4, 5, 6, 7));
            site.PixelRemoverProgressDlg(60);
        }
        Xunit.Assert.Equal(new[] { "SimpleAdjustProgressDlg 40", "StartPixelRemoverProgressDlg 1 2 3 4 5 6 7", "PixelRemoverProgressDlg 60" }, property.Calls);
    }
    
    [Xunit.Fact]
    public void CursorPathIsCopiedWithItsTerminator() {
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(new RecordingProperty())) {
            int length = site.GetTransparentCursorPathLength();
            // The buffer is filled with 'x' rather than zeros, so the expected '\0' at the end can
            // only come from the copy itself.
            char[] buffer = new string('x', length + 1).ToCharArray();
            fixed (char* path = buffer) {
                site.GetTransparentCursorPath(length, path);
            }
            Xunit.Assert.Equal("/cursors/clear.cur\0", new string(buffer));
        }
    }
    
    [Xunit.Fact]
    public void LabelsFollowTheViewTypeAndAShortBufferComesBackEmpty() {
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(new RecordingProperty())) {
            // View type -1 returns the after label. Because GetStringLength would throw on the
            // null returned for unknown keys, -1 must also ask for "IDS_After".
            foreach ((int viewType, string text) in new[] { (0, "Before"), (1, "After!"), (-1, "After!") }) {
                int length = site.GetLabelTextLength(viewType);
                char[] buffer = new string('x', length + 1).ToCharArray();
                fixed (char* label = buffer) {
                    site.GetText(viewType, length, label);
                }
                Xunit.Assert.Equal(text + "\0", new string(buffer));
            }
            // Length 5 gives a size of 6 chars, one too few for "Before" and its terminator.
            char[] shortBuffer = new string('x', 8).ToCharArray();
            fixed (char* label = shortBuffer) {
                site.GetText(0, 5, label);
            }
            // On failure the stub wcscpy_s clears only the first char and leaves the other seven
            // 'x' chars untouched.
            Xunit.Assert.Equal("\0xxxxxxx", new string(shortBuffer));
        }
    }
    
    [Xunit.Fact]
    public void ToolSitesHoldTheEnginesToolsUntilDisposed() {
        using (DalvaDexEngineSite site = new DalvaDexEngineSite(new RecordingProperty())) {
            DalvaDexOutFocusSite outFocus = new DalvaDexOutFocusSite(site);
            DalvaDexSimpleAdjustSite simpleAdjust = new DalvaDexSimpleAdjustSite(site);
            DalvaDexPixelRemoverSite pixelRemover = new DalvaDexPixelRemoverSite(site);
            void* outFocusTool = Native(outFocus), simpleAdjustTool = Native(simpleAdjust), pixelRemoverTool = Native(pixelRemover);
            // Each tool site's pointer must be the same tool the engine site hands out for that
            // kind.
            Xunit.Assert.True(outFocusTool == site.GetOutFocusEngine() && simpleAdjustTool == site.GetSimpleAdjustEngine() && pixelRemoverTool == site.GetPixelRemoverEngine());
            // Three distinct tools, and none of them null.
            Xunit.Assert.Equal(4, new System.Collections.Generic.HashSet<System.IntPtr> { (System.IntPtr)outFocusTool, (System.IntPtr)simpleAdjustTool, (System.IntPtr)pixelRemoverTool, System.IntPtr.Zero }.Count);
            outFocus.Dispose();
            simpleAdjust.Dispose();
            pixelRemover.Dispose();
            // Dispose clears each tool site's pointer. The engine site stays alive until the using
            // block ends.
            Xunit.Assert.True(Native(outFocus) == null && Native(simpleAdjust) == null && Native(pixelRemover) == null);
        }
    }
  }
  #endregion
}
