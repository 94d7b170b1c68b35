namespace T_prog.USL
{
    /// <summary>
    /// An empty class with no members beyond the default constructor.
    /// </summary>
    public class ui_handle
    {
    }
}
