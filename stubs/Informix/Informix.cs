// Stand-in for IBM's Informix .NET provider and its server: no Informix client or server can run
// here. Open logs in the one account written in the file "conta" of the INFORMIXDIR folder
// ("server database user password") and refuses any other.
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace IBM.Data.Informix
{
    public sealed class IfxFactory : DbProviderFactory
    {
        public static readonly IfxFactory Instance = new IfxFactory();

        public override DbConnection CreateConnection()
        {
            return new IfxConnection();
        }
    }

    public sealed class IfxConnection : DbConnection
    {
        private DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
        private ConnectionState state = ConnectionState.Closed;

        public override string ConnectionString { get { return csb.ConnectionString; } set { csb.ConnectionString = value; } }
        public override string Database { get { return Valor("Database"); } }
        public override string DataSource { get { return Valor("Server"); } }
        public override ConnectionState State { get { return state; } }

        /// <summary>
        /// This stub returns a fixed string even while closed, whereas the real provider reports
        /// the connected server's version.
        /// </summary>
        public override string ServerVersion { get { return "IBM Informix stand-in 1.0"; } }

        private string Valor(string chave)
        {
            object v;
            return csb.TryGetValue(chave, out v) ? (string)v : "";
        }

        public override void Open()
        {
            string dir = Environment.GetEnvironmentVariable("INFORMIXDIR");
            if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("INFORMIXDIR is not set.");
            string[] conta = File.ReadAllText(Path.Combine(dir, "conta")).Trim().Split(' ');
            if (conta[0] != DataSource || conta[1] != Database)
                throw new InvalidOperationException("Database '" + Database + "' not found on server '" + DataSource + "'.");
            if (conta[2] != Valor("User Id") || conta[3] != Valor("Password"))
                throw new InvalidOperationException("Incorrect password or user '" + Valor("User Id") + "' is not known on the database server.");
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string banco) { throw new NotSupportedException(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel nivel) { throw new NotSupportedException(); }
        /// <summary>
        /// This stub cannot create commands, unlike the real provider, which returns an
        /// `IfxCommand`.
        /// </summary>
        protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
    }
}
