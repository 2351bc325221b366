/*
 * Writes text to the WPF clipboard, using an empty string for null, and reports success as a bool
 * instead of letting clipboard exceptions escape.
 */
namespace CustomerServiceAgent.Controls
{
    /// <summary>WPF 剪贴板写入辅助。</summary>
    public static class ClipboardHelper
    {
        public static bool SetText(string text)
        {
            try
            {
                System.Windows.Clipboard.SetText(text ?? "");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
