/*
 * Main is empty, so running this program does nothing.
 */
namespace SiChuan
{
    class Program
    {
        static void Main(string[] args)
        { }
    }
}
