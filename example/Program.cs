/*
 * Runs a stand-alone check of DalvaDexEngineSite from the command line. ExampleProperty holds the
 * three arguments and prints each notification it receives, and Program builds a site around it.
 * Program then calls every query and notification in turn, printing what the queries return.
 * String queries go in two steps: ask for the length, then pass a buffer of that many chars plus
 * one. The three tool sites are created and disposed before the engine site itself is disposed.
 */
namespace BrateLix.Example {
  #region ExampleProperty
  /// <summary>
  /// The application's part: answers the cursor path and the before/after labels from the command
  /// line and prints each notification it receives.
  /// </summary>
  public class ExampleProperty : IDalvaDexAppProperty {
    
    private readonly string m_cursorPath;
    
    private readonly string m_before;
    
    private readonly string m_after;
    
    public ExampleProperty(
        string cursorPath, 
        string before, 
        string after) {
        m_cursorPath = cursorPath;
        m_before = before;
        m_after = after;
    }
    
    public void Update(
                    int flag) {
        System.Console.WriteLine("property: Update(" + flag + ")");
    }
    
    public string GetString(
                    string key) {
        // Any key other than "IDS_Before" gets the after label. That includes null and unknown
        // keys.
        return key == "IDS_Before" ? m_before : m_after;
    }
    
    public int GetStringLength(
                    string key) {
        // The length is counted in UTF-16 chars, the same unit the caller uses to size its char
        // buffer.
        return this.GetString(key).Length;
    }
    
    public int GetActiveWorkspace() {
        // Both fixed answers (workspace 0 here, and false from GetIsRotating) only show that the
        // value reaches the caller.
        return 0;
    }
    
    public string GetTransparentCursorPath() {
        return m_cursorPath;
    }
    
    public int GetTransparentCursorPathLength() {
        return m_cursorPath.Length;
    }
    
    public void UpdateFileInfo(
                    int width, 
                    int height) {
        System.Console.WriteLine("property: UpdateFileInfo(" + width + ", " + height + ")");
    }
    
    public void UpdateCurrentPositionAndColor(
                    int ptCurrentPosX, 
                    int ptCurrentPosY, 
                    int clrPixel) {
        // Formatting with "X6" pads to at least six hex digits, so 0x336699 prints as 0x336699 and
        // 0xFF as 0x0000FF.
        System.Console.WriteLine("property: UpdateCurrentPositionAndColor(" + ptCurrentPosX + ", " + ptCurrentPosY + ", 0x" + clrPixel.ToString("X6") + ")");
    }
    
    public void UpdateZoomPreview(
                    System.IntPtr hdc, 
                    int width, 
                    int height) {
        System.Console.WriteLine("property: UpdateZoomPreview(" + hdc + ", " + width + ", " + height + ")");
    }
    
    public void UpdateRGBAPreview(
                        System.IntPtr img) {
        System.Console.WriteLine("property: UpdateRGBAPreview(" + img + ")");
    }
    
    public bool GetIsRotating() {
        return false;
    }
    
    public void SimpleAdjustProgressDlg(
                        int pos) {
        System.Console.WriteLine("property: SimpleAdjustProgressDlg(" + pos + ")");
    }
    
    public bool StartPixelRemoverProgressDlg(
                        System.IntPtr p, 
                        System.IntPtr pAlphaMask, 
                        int x, 
                        int y, 
                        int width, 
                        int height, 
                        int stride) {
        System.Console.WriteLine("property: StartPixelRemoverProgressDlg(" + p + ", " + pAlphaMask + ", " + x + ", " + y + ", " + width + ", " + height + ", " + stride + ")");
        // Answers true to every start request, whatever the arguments.
        return true;
    }
    
    public void PixelRemoverProgressDlg(
                        int pos) {
        System.Console.WriteLine("property: PixelRemoverProgressDlg(" + pos + ")");
    }
  }
  #endregion
  
  #region Program
  /// <summary>
  /// Plays the engine's part: calls the site as the engine would and prints what each call returns.
  /// </summary>
  public static class Program {
    
    public static unsafe int Main(
                    string[] args) {
        // Exactly three arguments are needed. Any other count prints the usage and returns exit
        // code 1 without creating a site.
        if (args.Length != 3) {
            System.Console.Error.WriteLine("usage: <cursor path> <before label> <after label>");
            return 1;
        }
        // Every query and notification below passes through this site to the ExampleProperty built
        // from the arguments.
        DalvaDexEngineSite site = new DalvaDexEngineSite(new ExampleProperty(args[0], args[1], args[2]));
        // Lengths first, then a buffer of length + 1 chars for the terminator.
        int length = site.GetTransparentCursorPathLength();
        System.Console.WriteLine("GetTransparentCursorPathLength: " + length);
        // A new char array is zero-filled, so the last char is already a terminator. If the copy
        // fails, the stub wcscpy_s writes '\0' at index 0, so new string(path) prints an empty
        // string instead of reading past the buffer.
        fixed (char* path = new char[length + 1]) {
            site.GetTransparentCursorPath(length, path);
            System.Console.WriteLine("GetTransparentCursorPath: " + new string(path));
        }
        // View type 0 gives the before label and 1 the after label.
        for (int viewType = 0; viewType <= 1; viewType++) {
            length = site.GetLabelTextLength(viewType);
            System.Console.WriteLine("GetLabelTextLength(" + viewType + "): " + length);
            fixed (char* label = new char[length + 1]) {
                site.GetText(viewType, length, label);
                System.Console.WriteLine("GetText(" + viewType + "): " + new string(label));
            }
        }
        System.Console.WriteLine("GetActiveWorkspace: " + site.GetActiveWorkspace());
        System.Console.WriteLine("GetIsRotating: " + site.GetIsRotating());
        site.Update(1);
        site.UpdateFileInfo(640, 480);
        site.UpdateCurrentPositionAndColor(10, 20, 0x336699);
        site.UpdateZoomPreview(System.IntPtr.Zero, 64, 48);
        site.UpdateRGBAPreview(System.IntPtr.Zero);
        site.SimpleAdjustProgressDlg(50);
        // 2560 is 640 × 4, a row stride for four bytes per pixel at the given width.
        System.Console.WriteLine("StartPixelRemoverProgressDlg: " + site.StartPixelRemoverProgressDlg(System.IntPtr.Zero, System.IntPtr.Zero, 0, 0, 640, 480, 2560));
        site.PixelRemoverProgressDlg(100);
        // Each tool site holds a pointer into the engine's own memory, so all three are disposed
        // before the engine site.
        new DalvaDexOutFocusSite(site).Dispose();
        new DalvaDexSimpleAdjustSite(site).Dispose();
        new DalvaDexPixelRemoverSite(site).Dispose();
        System.Console.WriteLine("tool sites created and disposed");
        site.Dispose();
        System.Console.WriteLine("engine site disposed");
        return 0;
    }
  }
  #endregion
}
