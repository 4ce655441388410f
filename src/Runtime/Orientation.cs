/*
 * Screen orientation choices a PreviewSettings asset stores: portrait 0, landscape 1.
 */
namespace WeChatWASM.WeChatPreview
{
    public enum Orientation
    {
        Portrait = 0,
        Landscape = 1
    }
}
