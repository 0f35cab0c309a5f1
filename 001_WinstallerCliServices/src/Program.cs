namespace Winstaller.Cli
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
