namespace BelneTor.Server;

public static class Program
{
    public static Task Main(string[] args) => BelneTorServer.Build(args).RunAsync();
}
