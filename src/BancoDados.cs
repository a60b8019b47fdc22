/*
 * Opens a database connection for one of four providers, chosen by the first letter of a type
 * string, and appends a log entry for each attempt. Conecta writes the parameters to the log,
 * builds a provider-specific connection string, opens the connection, stores it in the shared
 * static field and returns it. The Informix branch also sets INFORMIXDIR and PATH for the current
 * process and resolves its provider through DbProviderFactories, leaving that factory in Fabrica.
 * Any failure to open is logged with its message and stack trace, then rethrown.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Data.Common;

namespace bancodados
{
    public static class BancoDados
    {
        /// <summary>
        /// Holds the connection from the latest call that reached a provider. It is replaced even
        /// when Open then throws, so code sharing this class sees only the most recent one.
        /// </summary>
        private static DbConnection conn;
        /// <summary>
        /// Shared writer for banco_dados.log. It stays null until the first Conecta call creates
        /// it.
        /// </summary>
        static private StreamWriter log = null;

        /// <summary>
        /// Only the Informix branch of Conecta sets this. The other providers are built directly
        /// and leave the previous factory in place, and the property setter can replace it from
        /// outside.
        /// </summary>
        static private DbProviderFactory fabrica;
        public static DbProviderFactory Fabrica { get { return fabrica; } set { fabrica = value; } }

        /// <summary>
        /// Returns the opened connection, or null when the first character of tipo is not an
        /// uppercase I, F, S or O. Matching is case-sensitive and uses one character, so "Informix"
        /// and "I" select the same branch. A null or empty tipo makes the indexing throw before any
        /// connection is tried.
        /// </summary>
        public static DbConnection Conecta(string tipo, string host, string banco, string usuario, string senha)
        {
            // The writer is opened once per process and appends to the file, which sits in the
            // assembly's folder; the working directory is left alone.
            if (log == null)
            {
                string pasta = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                log = new StreamWriter(Path.Combine(pasta, "banco_dados.log"), true, Encoding.Default);
                // With AutoFlush each line reaches the file at once, so entries written before an
                // exception below are kept.
                log.AutoFlush = true;
            }

            if (log != null)
            {
                log.WriteLine("");
                log.WriteLine("=============================");
                log.WriteLine("bancodados v1.0.8 18/12/2017");
                log.WriteLine(DateTime.Now);
                log.WriteLine("tipo: " + tipo);
                log.WriteLine("host: " + host);
                log.WriteLine("banco: " + banco);
                log.WriteLine("usuario: " + usuario);
                // The password is not logged as is. A non-empty one becomes eight asterisks, and
                // an empty or null one is logged as an empty value.
                log.WriteLine("senha: " + (string.IsNullOrEmpty(senha) ? "" : "********"));
            }

            switch (tipo[0])
            {
                // The environment variable wins if it is set. Otherwise the fixed install folders
                // are probed in the order below, and the first one that exists is used.
                case 'I':                        

                    string strINFORMIXDIR = Environment.GetEnvironmentVariable("INFORMIXDIR");
                    if (log != null) { log.WriteLine("INFORMIXDIR: " + strINFORMIXDIR); }

                    if (strINFORMIXDIR == null)
                    {
                        if (Directory.Exists(@"C:\IBM\INFORMIX\Client-SDK"))
                        {
                            strINFORMIXDIR = @"C:\IBM\INFORMIX\Client-SDK";
                        }
                        else if (Directory.Exists(@"C:\IBM\INFORMIX"))
                        {
                            strINFORMIXDIR = @"C:\IBM\INFORMIX";
                        }
                        else if (Directory.Exists(@"C:\Arquivos de programas\IBM\Informix\Client-SDK"))
                        {
                            strINFORMIXDIR = @"C:\Arquivos de programas\IBM\Informix\Client-SDK";
                        }
                        else if (Directory.Exists(@"C:\Program Files\IBM\Informix\Client-SDK"))
                        {
                            strINFORMIXDIR = @"C:\Program Files\IBM\Informix\Client-SDK";
                        }
                        else if (Directory.Exists(@"C:\Program Files (x86)\IBM\Informix\Client-SDK"))
                        {
                            strINFORMIXDIR = @"C:\Program Files (x86)\IBM\Informix\Client-SDK";
                        }
                        else if (Directory.Exists(@"C:\Arquivos de programas (x86)\IBM\Informix\Client-SDK"))
                        {
                            strINFORMIXDIR = @"C:\Arquivos de programas (x86)\IBM\Informix\Client-SDK";
                        }

                    }
                    // When neither the variable nor any probed folder gives a path, the call ends
                    // here, after the parameters were already logged.
                    if (strINFORMIXDIR == null)
                    {
                        throw new Exception(
                            "Variavel INFORMIXDIR nao definida.\r\n" +
                            "Verifique se o SDK esta instalando em:\r\n" +
                            @"C:\IBM\INFORMIX ou" + "\r\n" +
                            @"C:\IBM\INFORMIX\Client-SDK ou" + "\r\n" +
                            @"C:\Arquivos de programas\IBM\Informix\Client-SDK ou" + "\r\n" +
                            @"C:\Program Files\IBM\Informix\Client-SDK" + "\r\n" + 
                            @"C:\Program Files (x86)\IBM\Informix\Client-SDK ou" + "\r\n" +
                            @"C:\Arquivos de programas (x86)\IBM\Informix\Client-SDK");
                    }

                    // Process scope changes the variable only for this process and the native
                    // client it loads, not the user or machine settings.
                    Environment.SetEnvironmentVariable("INFORMIXDIR", strINFORMIXDIR, EnvironmentVariableTarget.Process);

                    // A failure while reading or extending PATH, including a null PATH, is printed
                    // and logged but does not stop the connection attempt.
                    try
                    {
                        string strPATH = Environment.GetEnvironmentVariable("PATH");
                        // The bin folder is appended only when PATH does not hold the folder yet.
                        if (!strPATH.Contains(strINFORMIXDIR))
                        {
                            Environment.SetEnvironmentVariable("PATH", strPATH + ";" + strINFORMIXDIR + @"\bin", EnvironmentVariableTarget.Process);
                        }
                        if (log != null) { log.WriteLine(""); }
                        // The value logged is PATH as it was read, before the bin folder was
                        // appended.
                        if (log != null) { log.WriteLine("PATH: " + strPATH); }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        if (log != null) { log.WriteLine("Exception: PATH: " + e.Message); }
                    }

                    {

                        string strcFactory = "IBM.Data.Informix";
                        // The placeholders take host, database, user and password in that order,
                        // and the client locale is fixed. For example, host "srv", banco "db",
                        // usuario "u" and senha "p" give Server=srv;Database=db;...;User
                        // Id=u;Password=p.
                        string strFormato = "Server={0};Database={1};Client_Locale=en_us.8859-1;User Id={2};Password={3}";
                        string strConn = string.Format(strFormato, host, banco, usuario, senha);
                        // The logged copy uses the same format with the password replaced by
                        // asterisks.
                        if (log != null) { log.WriteLine("String: " + string.Format(strFormato, host, banco, usuario, "********")); }

                        try
                        {

                            // The provider is looked up by its invariant name, so it must be
                            // registered with DbProviderFactories in the configuration the process
                            // loads.
                            fabrica = DbProviderFactories.GetFactory(strcFactory);
                            conn = fabrica.CreateConnection();
                            conn.ConnectionString = strConn;
                            conn.Open();

                        }
                        catch (Exception e)
                        {
                            if (log != null)
                            {
                                log.WriteLine("Exception Conn.Open() Resumido: " + e.Message);
                                log.WriteLine("Exception Conn.Open() Completo: " + e.StackTrace);
                            }
                            // A bare throw keeps the original stack trace for the caller.
                            throw;
                        }


                    }

                    return conn;


                case 'F':

                    // The Firebird string carries only user, password and database; host is not
                    // passed.
                    string strFConn = string.Format("User={0};Password={1};Database={2};", 
                        usuario, senha, banco);

                    try
                    {
                        conn = new FirebirdSql.Data.FirebirdClient.FbConnection(strFConn);
                        conn.Open();
                    }
                    catch (Exception e)
                    {
                        if (log != null)
                        {
                            log.WriteLine("Exception Conn.Open() Resumido: " + e.Message);
                            log.WriteLine("Exception Conn.Open() Completo: " + e.StackTrace);
                        }
                        throw;
                    }

                    return conn;


                case 'S':

                    // MultipleActiveResultSets lets several readers stay open at the same time on
                    // this one connection.
                    string strSConn = string.Format("Server={0};Database={1};User Id={2};Password={3};MultipleActiveResultSets=True;",
                        host, banco, usuario, senha);

                    try
                    {
                        conn = new System.Data.SqlClient.SqlConnection(strSConn);
                        conn.Open();
                    }
                    catch (Exception e)
                    {
                        if (log != null)
                        {
                            log.WriteLine("Exception Conn.Open() Resumido: " + e.Message);
                            log.WriteLine("Exception Conn.Open() Completo: " + e.StackTrace);
                        }
                        throw;
                    }

                    return conn;


                case 'O':

                    // banco is used as the Oracle Data Source, and host is not used.
                    string strOConn = string.Format("Data Source={0};User Id={1};Password={2};",
                        banco, usuario, senha);

                    try
                    {
                        conn = new System.Data.OracleClient.OracleConnection(strOConn);
                        conn.Open();
                    }
                    catch (Exception e)
                    {
                        if (log != null)
                        {
                            log.WriteLine("Exception Conn.Open() Resumido: " + e.Message);
                            log.WriteLine("Exception Conn.Open() Completo: " + e.StackTrace);
                        }
                        throw;
                    }

                    return conn;

            }

            // This is reached only for an unrecognized type letter. No connection is opened, and
            // conn keeps its previous value.
            return null;
        }


    }
}
