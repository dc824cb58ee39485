namespace Weave;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
    }
}
