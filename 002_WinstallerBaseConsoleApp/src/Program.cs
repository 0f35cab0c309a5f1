namespace Winstaller.Base.ConsoleApp
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
