namespace T_prog.USL
{
    public class mainUI_msg
    {
    }
}
