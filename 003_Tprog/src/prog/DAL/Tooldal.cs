namespace prog.DAL
{
    public class Tooldal
    {
    }
}
