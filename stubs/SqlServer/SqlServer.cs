// Stand-in for a SQL Server: no SQL Server can run here. It speaks just enough TDS (MS-TDS) on
// 127.0.0.1 for a client to log in to the one database and account given on its command line,
// refuses any other login with error 18456 and answers any later request with an empty DONE.
// Usage: mono SqlServer.exe port database user password
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace bancodados
{
    public static class SqlServer
    {
        private static string banco, usuario, senha;

        public static void Main(string[] args)
        {
            banco = args[1];
            usuario = args[2];
            senha = args[3];
            TcpListener servidor = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            servidor.Start();
            while (true)
            {
                TcpClient cliente = servidor.AcceptTcpClient();
                new Thread(() => Atende(cliente)) { IsBackground = true }.Start();
            }
        }

        private static void Atende(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    Stream rede = cliente.GetStream();
                    BinaryReader leitor = new BinaryReader(rede);
                    byte tipo;
                    while (true)
                    {
                        byte[] corpo = Le(leitor, out tipo);
                        // PRELOGIN, LOGIN7; anything after them gets an empty DONE.
                        MemoryStream m = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(m, Encoding.Unicode);
                        if (tipo == 0x12)
                        {
                            // VERSION, ENCRYPTION not supported, INSTOPT and MARS off.
                            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                15, 0, 7, 208, 0, 0, 2, 0, 0 });
                        }
                        else if (tipo == 0x10)
                        {
                            Login(w, corpo);
                        }
                        else
                        {
                            Done(w, 0);
                        }
                        Envia(rede, m.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // Reads one message, joining its packets up to the one with the end-of-message bit.
        private static byte[] Le(BinaryReader rede, out byte tipo)
        {
            MemoryStream corpo = new MemoryStream();
            byte[] cab;
            do
            {
                cab = rede.ReadBytes(8);
                if (cab.Length < 8) throw new IOException();
                byte[] dados = rede.ReadBytes((cab[2] << 8 | cab[3]) - 8);
                corpo.Write(dados, 0, dados.Length);
            } while ((cab[1] & 1) == 0);
            tipo = cab[0];
            return corpo.ToArray();
        }

        private static void Envia(Stream rede, byte[] corpo)
        {
            int len = corpo.Length + 8;
            rede.Write(new byte[] { 4, 1, (byte)(len >> 8), (byte)len, 0, 51, 1, 0 }, 0, 8);
            rede.Write(corpo, 0, corpo.Length);
        }

        // A LOGIN7 string: offset and length in characters at pos; the password is obfuscated.
        private static string Texto(byte[] c, int pos, bool oculto)
        {
            int ini = c[pos] | c[pos + 1] << 8;
            byte[] b = new byte[(c[pos + 2] | c[pos + 3] << 8) * 2];
            for (int i = 0; i < b.Length; i++)
            {
                int x = c[ini + i] ^ (oculto ? 0xA5 : 0);
                b[i] = (byte)(oculto ? x << 4 | x >> 4 : x);
            }
            return Encoding.Unicode.GetString(b);
        }

        private static void Login(BinaryWriter w, byte[] c)
        {
            string u = Texto(c, 40, false);
            if (u != usuario || Texto(c, 44, true) != senha || Texto(c, 68, false) != banco)
            {
                string msg = "Login failed for user '" + u + "'.";
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * msg.Length));
                w.Write(18456);
                w.Write(new byte[] { 1, 14, (byte)msg.Length, 0 });
                w.Write(msg.ToCharArray());
                w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                Done(w, 2);
                return;
            }
            EnvChange(w, 1, banco, "master");
            // Collation: LCID 0x0409, case-insensitive, sort id 52.
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 52, 0 });
            string nome = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * nome.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)nome.Length });
            w.Write(nome.ToCharArray());
            w.Write(new byte[] { 15, 0, 7, 208 });
            EnvChange(w, 4, "4096", "4096");
            Done(w, 0);
        }

        private static void EnvChange(BinaryWriter w, byte tipo, string novo, string velho)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (novo.Length + velho.Length)));
            w.Write(new byte[] { tipo, (byte)novo.Length });
            w.Write(novo.ToCharArray());
            w.Write((byte)velho.Length);
            w.Write(velho.ToCharArray());
        }

        private static void Done(BinaryWriter w, ushort status)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }
    }
}
