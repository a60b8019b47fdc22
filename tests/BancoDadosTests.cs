/*
 * Tests the settings reader and `BancoDados.Conecta`. `Config` must read the same values from a
 * file path or from XML text. Conecta must open each supported type with a valid account, throw on
 * a wrong password and log the reason, and handle the Informix environment variables. The static
 * constructor creates the log and points INFORMIXDIR at the Informix stub before any test runs.
 * Each logging test reads only the text appended after it started, so the log can grow across
 * runs.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace bancodados
{
    // Conecta's state is process-wide, so all its tests stay in this one class: one collection.
    public class BancoDadosTests
    {
        private const string Firebird = "localhost:/var/lib/firebird/3.0/data/bancodados.fdb";
        private static readonly string Log = Path.Combine(
            Path.GetDirectoryName(typeof(BancoDados).Assembly.Location), "banco_dados.log");
        /// <summary>
        /// Firebird puts the host inside the database string ("localhost:/path"), so the test cases
        /// pass an empty host for it.
        /// </summary>
        private static readonly string Informix = Path.GetFullPath(Path.Combine(Fonte(), "../../stubs/Informix"));

        static BancoDadosTests()
        {
            // A log left by an earlier run must still be written to.
            File.AppendAllText(Log, "");
            // The Informix stub's Open reads its "conta" file from this folder. The variable is
            // process-wide, so it holds for every test.
            Environment.SetEnvironmentVariable("INFORMIXDIR", Informix);
        }

        /// <summary>
        /// `CallerFilePath` fills the default argument with this file's path at build time.
        /// </summary>
        private static string Fonte([CallerFilePath] string arquivo = "")
        {
            return arquivo;
        }

        private static string LeLog()
        {
            // `FileShare.ReadWrite` lets the open succeed even if another handle has the log open
            // for writing.
            using (StreamReader r = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return r.ReadToEnd();
            }
        }

        [Fact]
        public void Config_LeArquivoETextoXmlESemBancoLanca()
        {
            string xml = "<C><Banco><Tipo>F</Tipo><Host>h</Host><DataBase>d</DataBase><User>u</User>" +
                "<Passwd>p</Passwd><DMS>m</DMS></Banco><Banco><Tipo>O</Tipo></Banco></C>";
            string arquivo = Path.GetTempFileName();
            File.WriteAllText(arquivo, xml);
            // The second `Banco` element has other values, so equal results show that only the
            // first one is read.
            foreach (Config c in new[] { new Config(arquivo), new Config(xml) })
            {
                Assert.Equal(new[] { "F", "h", "d", "u", "p", "m" },
                    new[] { c.BancoTipo, c.BancoHost, c.BancoDataBase, c.BancoUser, c.BancoPasswd, c.DMS });
            }
            File.Delete(arquivo);
            // XML without a `Banco` element throws `NullReferenceException`, not a descriptive
            // error.
            Assert.Throws<NullReferenceException>(() => new Config("<Config><Base/></Config>"));
        }

        [Fact]
        public void Conecta_TipoVazioLancaELetraDesconhecidaRetornaNull()
        {
            // An empty type throws, while an unknown non-empty type returns null instead of
            // throwing.
            Assert.Throws<IndexOutOfRangeException>(() => BancoDados.Conecta("", "h", "b", "u", "s"));
            Assert.Null(BancoDados.Conecta("MySQL", "h", "b", "u", "s"));
        }

        [Theory]
        [InlineData("Firebird", "", Firebird, "banco", "banco123", "FbConnection")]
        [InlineData("SQLServer", "127.0.0.1,14330", "vendas", "sa", "s3nh4", "SqlConnection")]
        [InlineData("Oracle", "ignorado", "VENDAS", "scott", "tiger", "OracleConnection")]
        [InlineData("Informix", "ol_bancodados", "vendas", "informix", "in4mix", "IfxConnection")]
        public void Conecta_AbreConexao(string tipo, string host, string banco, string usuario, string senha, string classe)
        {
            DbConnection conn = BancoDados.Conecta(tipo, host, banco, usuario, senha);
            Assert.Equal(classe, conn.GetType().Name);
            Assert.Equal(ConnectionState.Open, conn.State);
            if (tipo == "SQLServer") Assert.Equal(banco, conn.Database);
            // After an Informix connection, `Fabrica` must be the very factory instance registered
            // under "IBM.Data.Informix".
            if (tipo == "Informix") Assert.Same(DbProviderFactories.GetFactory("IBM.Data.Informix"), BancoDados.Fabrica);
        }

        [Theory]
        [InlineData("Firebird", "", Firebird, "banco", "Your user name and password are not defined")]
        [InlineData("SQLServer", "127.0.0.1,14330", "vendas", "sa", "Login failed for user 'sa'.")]
        [InlineData("Oracle", "ignorado", "VENDAS", "scott", "ORA-01017")]
        [InlineData("Informix", "ol_bancodados", "vendas", "informix", "Incorrect password")]
        public void Conecta_SenhaErradaLancaComMotivoNoLog(string tipo, string host, string banco, string usuario, string motivo)
        {
            // Records the log length before the call, so `Substring(antes)` keeps only what this
            // attempt wrote.
            int antes = LeLog().Length;
            Exception e = Assert.ThrowsAny<Exception>(() => BancoDados.Conecta(tipo, host, banco, usuario, "errada"));
            string log = LeLog().Substring(antes);
            Assert.StartsWith(motivo, e.Message);
            Assert.Contains("bancodados v1.0.8 18/12/2017", log);
            // Entries are separated by "\n" and the password is masked as eight asterisks;
            // "errada" has six letters and still becomes "********".
            Assert.Contains("tipo: " + tipo + "\nhost: " + host + "\nbanco: " + banco + "\nusuario: " + usuario +
                "\nsenha: ********\n", log);
            Assert.DoesNotContain("errada", log);
            Assert.Contains("Exception Conn.Open() Resumido: " + motivo, log);
        }

        [Fact]
        public void Informix_SemInformixdirLancaEPathGanhaBinUmaVez()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // Two successful calls in a row must add INFORMIXDIR\bin to PATH only once.
                // `Regex.Escape` makes the backslash and dots in the path match literally.
                BancoDados.Conecta("Informix", "ol_bancodados", "vendas", "informix", "in4mix");
                BancoDados.Conecta("Informix", "ol_bancodados", "vendas", "informix", "in4mix");
                Assert.Single(Regex.Matches(Environment.GetEnvironmentVariable("PATH"), Regex.Escape(Informix + @"\bin")));
                Environment.SetEnvironmentVariable("INFORMIXDIR", null);
                // `Assert.Throws` demands exactly `Exception`, not a subclass.
                Exception e = Assert.Throws<Exception>(() => BancoDados.Conecta("Informix", "h", "b", "u", "s"));
                Assert.StartsWith("Variavel INFORMIXDIR nao definida", e.Message);
            }
            finally
            {
                // Restoring both variables matters because they are process-wide and other tests
                // rely on them.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("INFORMIXDIR", Informix);
            }
        }
    }
}
