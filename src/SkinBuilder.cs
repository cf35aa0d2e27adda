namespace VirtualV1
{
    /// <summary>
    /// The Skin Builder window; its menu item is disabled, so it is an empty form.
    /// </summary>
    public class SkinBuilder : System.Windows.Forms.Form
    {
    }
}
