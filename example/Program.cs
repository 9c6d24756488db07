// Does the NFS-e integrator host's part: creates the plug-in as an IPluginSolucao and calls it.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace example
{
    /// <summary>
    /// Example: "enviar lote.xml pasta lote1 cert.pfx senha" sends a signed lote. "consultar pasta
    /// lote1" then queries it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// args[0] names the operation. The cases that break print resposta after the switch, and
        /// versao and converter print their own output and return. A first argument that matches no
        /// case prints the empty resposta.
        /// </summary>
        static void Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_tinus();
            string resposta = "";
            switch (args[0])
            {
                case "versao":
                    string versao = "", producao = "", homologacao = "";
                    plugin.Versao(ref versao);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    Console.WriteLine("Versao: " + versao + "\nProducao: " + producao + "\nHomologacao: " + homologacao);
                    return;
                case "enviar":
                    BeltaroEnviarLoteRpsEnvio envio = new BeltaroEnviarLoteRpsEnvio();
                    using (StreamReader sr = new StreamReader(args[1]))
                    {
                        envio.EnviarLoteRpsEnvio = (nfsetipos.EnviarLoteRpsEnvio)new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsEnvio)).Deserialize(sr);
                    }
                    // For enviar, args[2] is the url (the tests pass a folder) and args[3] becomes
                    // Arquivo, the output name.
                    envio.Arquivo = args[3];
                    // The PKCS#12 file and its password are used only when both are given.
                    // Otherwise null goes in, and the tests show the lote is then written
                    // unsigned.
                    X509Certificate2 certificado = args.Length > 5 ? X509CertificateLoader.LoadPkcs12FromFile(args[4], args[5]) : null;
                    plugin.BeltaroEnviarLoteRps(envio, args[2], certificado, ref resposta);
                    break;
                case "consultar":
                    plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { Arquivo = args[2] }, args[1], null, ref resposta);
                    break;
                case "converter":
                    nfse_tinus.ConsultarLoteRpsResposta orig;
                    using (StreamReader sr = new StreamReader(args[1]))
                    {
                        orig = (nfse_tinus.ConsultarLoteRpsResposta)new XmlSerializer(typeof(nfse_tinus.ConsultarLoteRpsResposta)).Deserialize(sr);
                    }
                    // ConverteConsultarLoteRpsResposta is not on IPluginSolucao, so the plug-in is
                    // cast to its class. The file is read in the nfse_tinus layout and printed in
                    // the nfsetipos layout.
                    new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta)).Serialize(Console.Out, ((plugins.plugin_tinus)plugin).ConverteConsultarLoteRpsResposta(orig));
                    Console.WriteLine();
                    return;
                case "sincrono":
                    // These four cases pass empty envelopes. The tests expect each to answer with
                    // Rotinas.OperacaoNaoImplementada for its operation.
                    plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "", null, 1, 0, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref resposta);
                    break;
                case "consultarnfse":
                    plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref resposta);
                    break;
                case "consultarnfserps":
                    plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), "", null, ref resposta);
                    break;
            }
            Console.WriteLine(resposta);
        }
    }
}
