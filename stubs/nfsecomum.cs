// Stand-in for the NFS-e integrator host's common library: only what the plug-ins call.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public string Arquivo;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public string Arquivo;
    }

    public class BeltaroCancelarNfseEnvio
    {
    }

    public class BeltaroConsultarNfseEnvio
    {
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao + " não implementada para este provedor</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string nameSpace, string arquivoXsd, XmlDocument doc)
        {
            StringBuilder mensagens = new StringBuilder();
            doc.Schemas.Add(nameSpace, Path.Combine(AppContext.BaseDirectory, arquivoXsd));
            doc.Validate((sender, e) => mensagens.AppendLine(e.Message));
            if (mensagens.Length > 0)
            {
                throw new XmlSchemaValidationException("XML inválido para " + arquivoXsd + ":" + Environment.NewLine + mensagens);
            }
        }
    }

    public static class AssinadorXml
    {
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag).Cast<XmlElement>().ToList())
            {
                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.GetRSAPrivateKey();
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                elemento.ParentNode.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
            }
        }
    }
}

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            if (!File.Exists("complementos.txt"))
            {
                return "";
            }
            foreach (string linha in File.ReadAllLines("complementos.txt"))
            {
                string[] campos = linha.Split(';', 3);
                if (campos.Length == 3 && campos[0] == cnpj && campos[1] == nome)
                {
                    return campos[2];
                }
            }
            return "";
        }
    }
}
