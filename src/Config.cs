/*
 * Reads database connection settings from an XML file path or an XML string into public fields,
 * taking them from the children of the first Banco element.
 */
using System;
using System.Xml;
using System.IO;

namespace bancodados
{
    public class Config
    {
        public string BancoTipo;
        public string BancoHost;
        public string BancoDataBase;
        public string BancoUser;
        public string BancoPasswd;
        public string DMS;
        public XmlDocument doc;
        /// <summary>
        /// arquivo is loaded as a file path when that file exists; otherwise the string itself is
        /// parsed as XML.
        /// </summary>
        public Config(string arquivo)
        {
            doc = new XmlDocument();
            if (File.Exists(arquivo)) doc.Load(arquivo);
            else
            {
                TextReader tr = new StringReader(arquivo);
                doc.Load(tr);
            }
            XmlNodeList elemList = doc.GetElementsByTagName("Banco");
            // Only the first Banco element is read. Children are matched by local name, so
            // prefixes are ignored. Unknown children are skipped, a repeated child's last value
            // wins, and a missing child leaves its field null.
            foreach (XmlNode node in elemList[0])
            {
                if (node.LocalName.Equals("Tipo")) BancoTipo = node.InnerText;
                else if (node.LocalName.Equals("Host")) BancoHost = node.InnerText;
                else if (node.LocalName.Equals("DataBase")) BancoDataBase = node.InnerText;
                else if (node.LocalName.Equals("User")) BancoUser = node.InnerText;
                else if (node.LocalName.Equals("Passwd")) BancoPasswd = node.InnerText;
                else if (node.LocalName.Equals("DMS")) DMS = node.InnerText;
            }
        }
    }
}
