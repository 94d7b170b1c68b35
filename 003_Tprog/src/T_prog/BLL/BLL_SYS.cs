namespace T_prog.BLL
{
    public class BLL_SYS
    {
    }
}
