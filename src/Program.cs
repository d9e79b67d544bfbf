namespace Shared.Client;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.Error.WriteLine("usage: Security service --dir DIR | client --dir DIR [--web]");
        return 2;
    }
}
