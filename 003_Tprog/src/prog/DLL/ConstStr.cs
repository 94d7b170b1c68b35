namespace prog.DLL
{
    public class ConstStr
    {
    }
}
