/*
 * xUnit tests that drive plugin_tinus through IPluginSolucao. The send tests read the fixture
 * lote.xml into an nfsetipos envelope and have the plug-in write the lote into the folder given as
 * url. They then reload the file and check its namespace, signatures, values and schema rejection.
 * The query test first sends a lote in the same test, and the conversion tests feed nfse_tinus
 * responses to ConverteConsultarLoteRpsResposta, either from resposta.xml or built in code. Each
 * writing test uses its own folder name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using plugins;
using Xunit;

// The tests share the current folder's complementos.txt and integrador.log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class plugin_tinus_testes
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own plug-in
        /// object.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugin_tinus();

        /// <summary>
        /// Self-signed RSA 2048 certificate valid from a day ago to a day ahead. It is created with
        /// its private key, which the plug-in needs to sign.
        /// </summary>
        private static X509Certificate2 CriaCertificado()
        {
            CertificateRequest pedido = new CertificateRequest("CN=Empresa Teste", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        /// <summary>
        /// Always reads lote.xml. The argument only sets Arquivo, the output file name, and null is
        /// passed to test a missing name.
        /// </summary>
        private static BeltaroEnviarLoteRpsEnvio LeLote(string arquivo)
        {
            using (StreamReader sr = new StreamReader("lote.xml"))
            {
                BeltaroEnviarLoteRpsEnvio envio = new BeltaroEnviarLoteRpsEnvio();
                envio.EnviarLoteRpsEnvio = (nfsetipos.EnviarLoteRpsEnvio)new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsEnvio)).Deserialize(sr);
                envio.Arquivo = arquivo;
                return envio;
            }
        }

        private string Envia(string pasta, X509Certificate2 certificado)
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(LeLote("lote1"), pasta, certificado, ref resposta);
            return resposta;
        }

        /// <summary>
        /// PreserveWhitespace keeps whitespace text nodes inside signed elements. Dropping them
        /// would change the canonical form and make CheckSignature fail.
        /// </summary>
        private static XmlDocument LeArquivo(string caminho)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(caminho);
            return doc;
        }

        /// <summary>
        /// Takes the zero-based match in document order. An index past the last match gives null,
        /// so the test fails with NullReferenceException instead of an assertion.
        /// </summary>
        private static string Valor(XmlDocument doc, string tag, int indice)
        {
            return doc.GetElementsByTagName(tag)[indice].InnerText;
        }

        /// <summary>
        /// lote.xml yields two Rps signatures and one on the root. The root's signature is appended
        /// last, so it comes third in document order. Passing true to CheckSignature checks only
        /// the signature, not the chain, because the certificate is self-signed.
        /// </summary>
        private static void ConfereAssinaturas(XmlDocument doc, X509Certificate2 certificado)
        {
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            Assert.Equal(3, assinaturas.Count);
            Assert.Equal("Rps", assinaturas[0].ParentNode.LocalName);
            Assert.Equal("Rps", assinaturas[1].ParentNode.LocalName);
            Assert.Equal("EnviarLoteRpsEnvio", assinaturas[2].ParentNode.LocalName);
            foreach (XmlElement assinatura in assinaturas)
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml(assinatura);
                Assert.True(signedXml.CheckSignature(certificado, true));
            }
        }

        [Fact]
        public void IdentificaSe()
        {
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("5", versao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", producao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", homologacao);
        }

        [Fact]
        public void OperacoesNaoImplementadas()
        {
            // Each answer must equal the exact not-implemented text for its own operation name.
            string sincrono = null, cancelar = null, consultarNfse = null, consultarNfseRps = null;
            plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "", null, 1, 0, ref sincrono);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref cancelar);
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref consultarNfse);
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), "", null, ref consultarNfseRps);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), sincrono);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), cancelar);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), consultarNfse);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), consultarNfseRps);
        }

        [Fact]
        public void EnviarLoteRpsGeraArquivoAssinado()
        {
            X509Certificate2 certificado = CriaCertificado();
            string resposta = Envia("pasta_assinado", certificado);
            // "\\" is one backslash, so the message and paths assume the folder and file name are
            // joined with a Windows separator.
            Assert.Contains("<Codigo>00</Codigo><Mensagem>Arquivo pasta_assinado\\lote1.xml gerado com sucesso", resposta);
            XmlDocument doc = LeArquivo("pasta_assinado\\lote1.xml");
            Assert.Equal("http://www.tinus.com.br", doc.DocumentElement.NamespaceURI);
            ConfereAssinaturas(doc, certificado);
            Assert.Equal("850.00", Valor(doc, "BaseCalculo", 0));
            // Parsed and compared as decimals, which ignore scale, so 0.05 and 0.0500 both pass.
            Assert.Equal(0.05m, decimal.Parse(Valor(doc, "Aliquota", 0)));
            // 42.50 is 850.00 × 0.05. The count check expects this element in only the first RPS.
            Assert.Equal("42.50", Valor(doc, "ValorIssRetido", 0));
            Assert.Equal(1, doc.GetElementsByTagName("ValorIssRetido").Count);
            Assert.Equal("861.00", Valor(doc, "ValorLiquidoNfse", 0));
            Assert.Equal("200.00", Valor(doc, "ValorLiquidoNfse", 1));
            Assert.Equal("1", Valor(doc, "NaturezaOperacao", 0));
            Assert.Equal("4", Valor(doc, "NaturezaOperacao", 1));
        }

        [Fact]
        public void EnviarLoteRpsUsaNameSpaceConfigurado()
        {
            // BuscaComplementosConfigurador splits each line into at most three fields (CNPJ,
            // name, value), so the URL after the second ';' is kept whole. The finally block
            // deletes the file so other tests get the default namespace.
            File.WriteAllText("complementos.txt", "11222333000181;NameSpace;http://www.prefeitura.gov.br/nfse");
            try
            {
                X509Certificate2 certificado = CriaCertificado();
                Envia("pasta_namespace", certificado);
                XmlDocument doc = LeArquivo("pasta_namespace\\lote1.xml");
                Assert.Equal("http://www.prefeitura.gov.br/nfse", doc.DocumentElement.NamespaceURI);
                // Under the configured namespace, the LoteRps and InfRps attributes are expected
                // to be named Id.
                Assert.Equal("lote1", ((XmlElement)doc.GetElementsByTagName("LoteRps")[0]).GetAttribute("Id"));
                Assert.Equal("rps2", ((XmlElement)doc.GetElementsByTagName("InfRps")[1]).GetAttribute("Id"));
                ConfereAssinaturas(doc, certificado);
            }
            finally
            {
                File.Delete("complementos.txt");
            }
        }

        [Fact]
        public void EnviarLoteRpsSemCertificadoOuSemArquivo()
        {
            BeltaroEnviarLoteRpsEnvio envio = LeLote("lote1");
            // The first tomador's hyphenated CEP must come out as 89000000. The second gets an
            // empty address, and the single Cep counted shows that address writes no Cep.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = "89000-000";
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfsetipos.tcEndereco();
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, "pasta_sem_certificado", null, ref resposta);
            Assert.Contains("<Codigo>00</Codigo>", resposta);
            XmlDocument doc = LeArquivo("pasta_sem_certificado\\lote1.xml");
            Assert.Empty(doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl));
            Assert.Equal(1, doc.GetElementsByTagName("Cep").Count);
            Assert.Equal("89000000", Valor(doc, "Cep", 0));

            // Set beforehand to prove a null Arquivo overwrites resposta with an E99 answer and
            // creates no folder.
            resposta = "anterior";
            plugin.BeltaroEnviarLoteRps(LeLote(null), "pasta_sem_arquivo", null, ref resposta);
            Assert.Contains("<Codigo>E99</Codigo>", resposta);
            Assert.False(Directory.Exists("pasta_sem_arquivo"));
        }

        [Fact]
        public void EnviarLoteRpsForaDoSchemaNaoGeraArquivo()
        {
            BeltaroEnviarLoteRpsEnvio envio = LeLote("lote1");
            // A missing Discriminacao fails schema validation. The exception leaves the plug-in
            // rather than becoming a response, and no file is written.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            string resposta = null;
            Exception erro = Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroEnviarLoteRps(envio, "pasta_invalido", null, ref resposta));
            Assert.Contains("Discriminacao", erro.Message);
            Assert.False(File.Exists("pasta_invalido\\lote1.xml"));
        }

        [Fact]
        public void ConsultarLoteRpsRespondeComPrimeiroRps()
        {
            Envia("pasta_consulta", CriaCertificado());
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { Arquivo = "lote1" }, "pasta_consulta", null, ref resposta);
            nfsetipos.ConsultarLoteRpsResposta consulta = (nfsetipos.ConsultarLoteRpsResposta)new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta)).Deserialize(new StringReader(resposta));
            // A lote whose file exists is expected to report Situacao 4, with its first RPS as
            // numero 1, serie A, tipo 1.
            Assert.Equal(4, consulta.Situacao);
            nfsetipos.tcInfRps rps = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)consulta.Item).CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps;
            Assert.Equal("1", rps.IdentificacaoRps.Numero);
            Assert.Equal("A", rps.IdentificacaoRps.Serie);
            Assert.Equal(1, rps.IdentificacaoRps.Tipo);
            // The date has no offset, as XmlSerializer writes a DateTime of unspecified kind.
            Assert.Contains("<DataEmissao>2020-07-28T00:00:00</DataEmissao>", resposta);
        }

        [Fact]
        public void ConsultarLoteRpsArquivoQueNaoEXmlRespondeE99()
        {
            Directory.CreateDirectory("pasta_ruim");
            File.WriteAllText("pasta_ruim\\lote1.xml", "isto não é XML");
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { Arquivo = "lote1" }, "pasta_ruim", null, ref resposta);
            // The message is that of the XmlException thrown when the file is loaded, copied into
            // the E99 answer.
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>Data at the root level is invalid", resposta);
        }

        [Fact]
        public void ConverteRespostaComNfse()
        {
            nfse_tinus.ConsultarLoteRpsResposta orig;
            using (StreamReader sr = new StreamReader("resposta.xml"))
            {
                orig = (nfse_tinus.ConsultarLoteRpsResposta)new XmlSerializer(typeof(nfse_tinus.ConsultarLoteRpsResposta)).Deserialize(sr);
            }
            nfsetipos.ConsultarLoteRpsResposta resposta = new plugin_tinus().ConverteConsultarLoteRpsResposta(orig);
            // A ListaNfse response maps to Situacao 4. The CPF choice of the tomador is kept, and
            // the integer CEPs become strings.
            Assert.Equal(4, resposta.Situacao);
            nfsetipos.tcInfNfse nfse = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse;
            Assert.Equal("57", nfse.Numero);
            Assert.Equal(963.50m, nfse.ValoresNfse.ValorLiquidoNfse);
            Assert.Equal("89010000", nfse.EnderecoPrestadorServico.Cep);
            nfsetipos.tcInfDeclaracaoPrestacaoServico inf = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("2", inf.Rps.IdentificacaoRps.Numero);
            Assert.Equal(5, inf.Servico.ExigibilidadeISS);
            Assert.Equal("11222333000181", inf.Prestador.CpfCnpj.Item);
            Assert.Equal(nfsetipos.ItemChoiceType.Cpf, inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", inf.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            Assert.Equal("89000000", inf.Tomador.Endereco.Cep);
        }

        [Fact]
        public void ConverteRespostaComMensagens()
        {
            nfse_tinus.ListaMensagemRetorno lista = new nfse_tinus.ListaMensagemRetorno();
            lista.MensagemRetorno = new[] { new nfse_tinus.tcMensagemRetorno { Codigo = "E10", Mensagem = "RPS já informado", Correcao = "Informe outro número" } };
            nfsetipos.ConsultarLoteRpsResposta resposta = new plugin_tinus().ConverteConsultarLoteRpsResposta(new nfse_tinus.ConsultarLoteRpsResposta { Item = lista });
            // A ListaMensagemRetorno response maps to Situacao 3, with Codigo, Mensagem and
            // Correcao copied unchanged.
            Assert.Equal(3, resposta.Situacao);
            nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno[0];
            Assert.Equal("E10", mensagem.Codigo);
            Assert.Equal("RPS já informado", mensagem.Mensagem);
            Assert.Equal("Informe outro número", mensagem.Correcao);
        }
    }
}
