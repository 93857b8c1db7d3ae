/*
 * Runs the example host from a console: it builds one Session on the game folder, then hands each
 * input line to Session.Run and prints what comes back, until input ends or a line reads quit.
 */
using System;
using System.IO;
using System.Text;

namespace DSPEasyExchange.Host
{
    /// <summary>Starts the example host: the game folder is the first argument or the current directory.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var session = new Session(Path.GetFullPath(args.Length > 0 ? args[0] : "."));
            Console.WriteLine("输入指令（quit 退出）：press KEY · click PATH · shift-click PATH · type PATH TEXT · drag PATH DX DY · " +
                              "hold ITEM COUNT · pick ITEM · tab N · sandbox on|off · save NAME · load NAME · new · screen · bag");
            string line;
            // Trim lets " quit " end the loop too, and a null line ends it at end of input.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.Write(session.Run(line));
            }
        }
    }
}
