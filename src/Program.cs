/*
 * Starts the server by calling StartListenning on a new ClassListenning.
 */
namespace TormeZa
{
    public class Program
    {
        public static void Main(string[] args)
        {
            new ClassListenning().StartListenning();
        }
    }
}
