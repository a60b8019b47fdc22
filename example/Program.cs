using System;
using System.Data.Common;

namespace bancodados
{
    /// <summary>
    /// Example: reads the settings from a file path or XML text and opens their connection.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Config config = new Config(args[0]);
            DbConnection conn = BancoDados.Conecta(config.BancoTipo, config.BancoHost, config.BancoDataBase,
                config.BancoUser, config.BancoPasswd);
            if (conn == null)
            {
                Console.WriteLine("null");
                return;
            }
            Console.WriteLine(conn.GetType().FullName + " " + conn.State);
            Console.WriteLine(conn.ServerVersion);
        }
    }
}
