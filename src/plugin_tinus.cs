/*
 * Bridges the program's generic NFS-e types (nfsetipos) and the nfse_tinus types, and uses a
 * folder as the exchange channel instead of a web call. Sending converts the lot with
 * ConverteEnviarLoteRpsEnvio, then serializes and schema-validates it. It rewrites namespaces and
 * id attribute case from a per-CNPJ configurator setting, signs the result when a certificate is
 * given, and writes it as a file under url. Querying a lot reads that same file back by name and
 * builds a success response from it, so the send must already have written the file under the same
 * url and Arquivo. Cancellation and NFS-e queries return the not-implemented answer from Rotinas,
 * while ConverteConsultarLoteRpsResposta and its helpers map nfse_tinus response types back to
 * nfsetipos.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Text;
using nfsetipos;
using nfsecomum;



namespace plugins
{
    /// <summary>
    /// Plugin behind IPluginSolucao. It holds no mutable fields, so each call depends only on its
    /// arguments, the configurator lookup and the files in the url folder.
    /// </summary>
    public class plugin_tinus : IPluginSolucao
    {
        /// <summary>
        /// Value handed out by Versao; VERSAO below is only written to the log at the start of a
        /// send.
        /// </summary>
        private const string VERSAONOVA = "5";
        private const string VERSAO = "v5 28/07/2020";
        /// <summary>
        /// Namespace passed with nfse_tinus.xsd to the schema validator. The serialized XML carries
        /// it until the string replacements in BeltaroEnviarLoteRps strip it.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        private const string DIR_RETORNO = "Beltaro_Retorno_";
        #region Métodos de Interface
        /// <summary>
        /// Reports VERSAONOVA through the ref parameter and ignores the incoming value.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Gives production and homologation the same placeholder text, so both environments
        /// resolve to whatever the caller maps that value to.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }
        #endregion

        #region Emissão/Processamento NF-e

        /// <summary>
        /// Produces the lot file rather than calling a service. Order matters: convert, serialize,
        /// validate, edit the raw string, reload, sign, then write. Signing works on the reloaded
        /// document, so every string edit has to happen before it. resposta is always set: code 00
        /// with the full path on success, or E99 when envio.Arquivo is null.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tinus BeltaroEnviarLoteRps " + VERSAO);
            // The conversion reads envio.EnviarLoteRpsEnvio.LoteRps and its RPS list directly, so
            // these must be filled in before the call.
            nfse_tinus.EnviarLoteRpsEnvio env = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);


            // 512000 is only the starting capacity, and the MemoryStream grows if the serialized
            // lot is larger.
            Stream mem = new MemoryStream(512000);
            XmlSerializer xmls = new XmlSerializer(typeof(nfse_tinus.EnviarLoteRpsEnvio)); //tcLote-> EnviarLoteRpsEnvio
            xmls.Serialize(mem, env);
            // Serialize leaves the position at the end, so without the rewind the Read below would
            // start at the end and copy nothing.
            mem.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[mem.Length];
            mem.Read(b, 0, (int)mem.Length);
            // Decoded as UTF-8 to match the bytes the serializer wrote, giving the text that the
            // namespace edits below work on.
            string enviar = Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + enviar);

            XmlDocument docAssinado = new XmlDocument();
            docAssinado.LoadXml(enviar);
            // Validation runs on the serializer output, while it still carries the NAMESPACE
            // declaration the schema is keyed on. The edited text loaded later is not validated
            // again.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_tinus.xsd", docAssinado);
            //Removo o namespace que simulei somente para o Serializador XML
            enviar = enviar.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "");
            // Same removal as the line above with xsd and xsi declared in the other order. Only an
            // exact match is removed, and the root tag must end up as a bare <EnviarLoteRpsEnvio>
            // for the Replace calls below to find it.
            enviar = enviar.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "");
            //verifica se possui regra diferente para colocar xmlns
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // A per-CNPJ setting named "NameSpace", keyed by the lot's CpfCnpj.Item. An empty
            // result picks the fixed namespace in the else branch.
            string nameSpace = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "NameSpace");
            if (nameSpace != "")
            {
                enviar = enviar.Replace("<EnviarLoteRpsEnvio>", "<EnviarLoteRpsEnvio xmlns=\"" + nameSpace + "\">");
                // With a configured namespace, the lowercase id attribute the serializer wrote on
                // LoteRps and InfRps is renamed to Id. Only occurrences written exactly as
                // "<LoteRps id=" and "<InfRps id=" change.
                enviar = enviar.Replace("<LoteRps id=", "<LoteRps Id=");
                enviar = enviar.Replace("<InfRps id=", "<InfRps Id=");
            }
            else
            {
                enviar = enviar.Replace("<EnviarLoteRpsEnvio>", "<EnviarLoteRpsEnvio xmlns=\"http://www.tinus.com.br\">");
            }
            Log.WriteLine("ENVIO alterado\r\n" + enviar);

            // Reloaded from the edited string so that signing sees the new namespace and attribute
            // names. The earlier document still holds the pre-edit XML.
            docAssinado = new XmlDocument();
            docAssinado.LoadXml(enviar);
            // With no certificate the file is still written below, unsigned, and the response
            // still reports success.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // The reference attribute name given to the signer must match the case left by the
                // replacements above: "Id" when a namespace was configured, "id" otherwise. InfRps
                // elements are signed before LoteRps.
                if (nameSpace != "")
                {
                    AssinadorXml.AssinaXML( certificado, "InfRps", "Id", null, ref docAssinado);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref docAssinado);
                }
                else
                {
                    AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref docAssinado);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref docAssinado);
                }
            }

            string nomeArquivo = envio.Arquivo;

            // When the file name is null, nothing is written and resposta reports the error.
            if (nomeArquivo != null)
            {
                // ".xml" is only appended when the name has no dot at all. A name such as "lote.1"
                // is kept as it is, and the query below follows the same rule.
                if (!nomeArquivo.Contains("."))
                {
                    nomeArquivo += ".xml";
                }

                // url is used as a folder path, and a missing folder is created before writing.
                if (!Directory.Exists(url))
                {
                    Directory.CreateDirectory(url);
                }

                // The path is url, a backslash, then the file name. StreamWriter(path) replaces
                // any existing file of that name, so resending the same Arquivo overwrites the
                // earlier lot.
                StreamWriter file = new StreamWriter(url + "\\" + nomeArquivo);
                // Writes OuterXml of the signed or unsigned reloaded document followed by a line
                // break, which is the file BeltaroConsultarLoteRps later reads.
                file.WriteLine(docAssinado.OuterXml);
                file.Close();

                // Success is reported as soon as the file is written. The message holds the full
                // path and code 00, inside a response envelope built as plain text.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + url + "\\" + nomeArquivo + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
            else
            {
                Log.WriteLine("ERRO: Nome do arquivo está vazio!");
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nome do arquivo está vazio!</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Returns the not-implemented response from Rotinas for the synchronous send, and
        /// tentativas and intervalo are not read.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Answers a lot query from the file written by BeltaroEnviarLoteRps, without contacting
        /// anything else. It reports Situacao 4 with one NFS-e built from the RPS data in that
        /// file. If the file has no Numero element, resposta keeps whatever value the caller passed
        /// in.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // A missing file gives the E99 response. As on the sending side, ".xml" is appended
            // only when envio.Arquivo has no dot.
            try
            {
                // A null envio.Arquivo throws on Contains, and that also ends in the E99 response
                // from the catch block.
                StreamReader sr = new StreamReader(url + "\\" + envio.Arquivo + (envio.Arquivo.Contains(".") ? "" : ".xml"));
                string xml = sr.ReadToEnd();
                sr.Close();

                XmlDocument docAssinado = new XmlDocument();
                // With no resolver, loading the file does not fetch external resources named in
                // it.
                docAssinado.XmlResolver = null;
                docAssinado.LoadXml(xml);
                // GetElementsByTagName matches by name anywhere in the document, so index 0 below
                // is the first element of that name in document order, not the one under a
                // particular parent.
                XmlNodeList lsDataEmissao = docAssinado.GetElementsByTagName("DataEmissao");
                XmlNodeList lsNumero = docAssinado.GetElementsByTagName("Numero");
                XmlNodeList lsSerie = docAssinado.GetElementsByTagName("Serie");
                XmlNodeList lsTipo = docAssinado.GetElementsByTagName("Tipo");

                // Only the presence of Numero is checked. A missing DataEmissao, Serie or Tipo
                // throws on index 0 and lands in the catch block as E99.
                if (lsNumero != null && lsNumero.Count > 0)
                {
                    // The NFS-e number repeats the RPS number, and each date keeps only its day
                    // with T00:00:00 appended. An emission of 2021-03-05T14:30:00 becomes
                    // 2021-03-05T00:00:00 in DataEmissao and Competencia alike. Convert.ToDateTime
                    // parses with the current culture.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\"><Situacao>4</Situacao><ListaNfse>\n" +
                    "<CompNfse><Nfse><InfNfse><Numero>" + lsNumero[0].InnerText + "</Numero><CodigoVerificacao>Null</CodigoVerificacao><DataEmissao>" + Convert.ToDateTime(lsDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + lsNumero[0].InnerText + "</Numero><Serie>" + lsSerie[0].InnerText + "</Serie><Tipo>" + lsTipo[0].InnerText + "</Tipo></IdentificacaoRps><DataEmissao>" + Convert.ToDateTime(lsDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</DataEmissao> <Status>0</Status></Rps><Competencia>" + Convert.ToDateTime(lsDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>" +
                    "</ListaNfse></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro: " + ex.Message);
                // Escape turns characters such as < and & in the exception text into entities, so
                // the hand-built response stays well-formed XML. The query is reported as Situacao
                // 1 with code E99.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>"+System.Security.SecurityElement.Escape(ex.Message)+"</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Cancellation returns the not-implemented response from Rotinas, and the arguments are
        /// not read.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        #endregion

        #region Métodos Internos
        /// <summary>
        /// Splits a '|'-separated list of names and appends ".txt" to each name without a dot,
        /// logging the count and each result. "a|b.xml" gives ["a.txt", "b.xml"], and an empty
        /// string gives one entry ".txt".
        /// </summary>
        private string[] retornaArquivos(string nomeArquivos)
        {
            string[] arquivos = nomeArquivos.Split('|');
            Log.WriteLine("Numero Arquivos:" + arquivos.Length);

            //Contagem de arquivos
            for (int i = 0; i < arquivos.Length; ++i)
            {
                if (!arquivos[i].Contains("."))
                    arquivos[i] = arquivos[i] + ".txt";
                Log.WriteLine("ARQUIVO(" + (i + 1) + "):" + arquivos[i]);
            }
            return arquivos;
        }

        #endregion

        #region Metodo de Conversao

        /// <summary>
        /// Builds the nfse_tinus lot from the generic one, RPS by RPS. Money values are rounded to
        /// two decimals, ExigibilidadeISS is mapped to NaturezaOperacao, and BaseCalculo,
        /// ValorIssRetido and ValorLiquidoNfse are derived here instead of copied. The intermediary
        /// is never filled in.
        /// </summary>
        private nfse_tinus.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            nfse_tinus.EnviarLoteRpsEnvio dest = new nfse_tinus.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_tinus.tcLoteRps();
            dest.LoteRps.id = orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            // Item is copied into Cnpj whichever choice, CPF or CNPJ, it holds on the generic
            // side.
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;

            // The array is sized by QuantidadeRps, and the loop indexes orig.LoteRps.ListaRps with
            // the same i. The source list must therefore hold at least QuantidadeRps entries, and
            // any beyond that count are not converted.
            dest.LoteRps.ListaRps = new nfse_tinus.tcRps[dest.LoteRps.QuantidadeRps];
            for (var i = 0; i < dest.LoteRps.QuantidadeRps; ++i)
            {
                dest.LoteRps.ListaRps[i] = new nfse_tinus.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_tinus.tcInfRps();

		        nfse_tinus.tcInfRps det       = dest.LoteRps.ListaRps[i].InfRps;
                // origCab is the RPS header (identification, date, status, replaced RPS) and
                // origDet the surrounding declaration (service, provider, taker, regime).
                nfsetipos.tcInfRps origCab    = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origDet    = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                det.Servico = new nfse_tinus.tcDadosServico();
                nfse_tinus.tcDadosServico destDadosServico = det.Servico;
                nfsetipos.tcDadosServico origDadosServico = origDet.Servico;

		        det.id = origCab.Id;
                det.IdentificacaoRps = new nfse_tinus.tcIdentificacaoRps();
                det.IdentificacaoRps.Numero = origCab.IdentificacaoRps.Numero;
                det.IdentificacaoRps.Serie = origCab.IdentificacaoRps.Serie;
                det.IdentificacaoRps.Tipo = origCab.IdentificacaoRps.Tipo;
                det.DataEmissao = origCab.DataEmissao;

                // Maps ExigibilidadeISS to NaturezaOperacao: 1 and 4 give 1, 2 and 3 give 3, 5
                // gives 4, 6 gives 5, 7 gives 6. Any other value leaves NaturezaOperacao at its
                // default. ConverteNfse maps back in a way that does not restore 2 or 4, since 4 →
                // 1 → 1 and 2 → 3 → 3.
                switch (origDadosServico.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        det.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        det.NaturezaOperacao = 3;
                        break;
                    case 5:
                        det.NaturezaOperacao = 4;
                        break;
                    case 6:
                        det.NaturezaOperacao = 5;
                        break;
                    case 7:
                        det.NaturezaOperacao = 6;
                        break;
                }

		        // The Specified flag travels with the value, so the regime is serialized only when
		        // the source marked it present.
		        det.RegimeEspecialTributacaoSpecified = origDet.RegimeEspecialTributacaoSpecified;
		        det.RegimeEspecialTributacao = origDet.RegimeEspecialTributacao;
                det.OptanteSimplesNacional = origDet.OptanteSimplesNacional;
                det.IncentivadorCultural = origDet.IncentivoFiscal;
                det.Status = origCab.Status;
                // The replaced-RPS block is created only when the source has one, so it is left
                // out of the XML otherwise.
                if (origCab.RpsSubstituido != null)
                {
                    det.RpsSubstituido = new nfse_tinus.tcIdentificacaoRps();
                    det.RpsSubstituido.Numero = origCab.RpsSubstituido.Numero;
                    det.RpsSubstituido.Serie = origCab.RpsSubstituido.Serie;
                    det.RpsSubstituido.Tipo = origCab.RpsSubstituido.Tipo;
                }

                // Dados Servicos
                destDadosServico.Valores = new nfse_tinus.tcValores();
                nfse_tinus.tcValores destDadosVal = destDadosServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origDadosVal = origDadosServico.Valores;

                // The "########0.00" format rounds to two decimals with no group separators, and
                // Parse reads it back under the same culture: 1234.567 becomes 1234.57. The same
                // round trip is applied to each amount below.
                destDadosVal.ValorServicos = decimal.Parse(origDadosVal.ValorServicos.ToString("########0.00"));
                destDadosVal.ValorDeducoes = decimal.Parse(origDadosVal.ValorDeducoes.ToString("########0.00"));
                destDadosVal.ValorDeducoesSpecified = origDadosVal.ValorDeducoesSpecified;
                destDadosVal.ValorPis = decimal.Parse(origDadosVal.ValorPis.ToString("########0.00"));
                destDadosVal.ValorPisSpecified = origDadosVal.ValorPisSpecified;
                destDadosVal.ValorCofins = decimal.Parse(origDadosVal.ValorCofins.ToString("########0.00"));             
                destDadosVal.ValorCofinsSpecified = origDadosVal.ValorCofinsSpecified;
                destDadosVal.ValorInss = decimal.Parse(origDadosVal.ValorInss.ToString("########0.00"));
                destDadosVal.ValorInssSpecified = origDadosVal.ValorInssSpecified;
                destDadosVal.ValorIr = decimal.Parse(origDadosVal.ValorIr.ToString("########0.00"));
                destDadosVal.ValorIrSpecified = origDadosVal.ValorIrSpecified;
                destDadosVal.ValorCsll = decimal.Parse(origDadosVal.ValorCsll.ToString("########0.00"));
                destDadosVal.ValorCsllSpecified = origDadosVal.ValorCsllSpecified;
                // destDadosServico.Valores is the same object as destDadosVal, so this sets
                // IssRetido on the values block that is being filled.
                destDadosServico.Valores.IssRetido = origDadosServico.IssRetido;
                destDadosVal.ValorIss = decimal.Parse(origDadosVal.ValorIss.ToString("########0.00"));
                destDadosVal.ValorIssSpecified = origDadosVal.ValorIssSpecified;
                destDadosVal.OutrasRetencoes = decimal.Parse(origDadosVal.OutrasRetencoes.ToString("########0.00"));
                destDadosVal.OutrasRetencoesSpecified = origDadosVal.OutrasRetencoesSpecified;


                // Calcula base, qdo existir deducoes, senao considera o valor do servico
                destDadosVal.BaseCalculoSpecified = true;
                // BaseCalculo is always sent. It starts from the rounded service value and drops
                // deductions and the unconditional discount only when they are marked Specified:
                // 1000.00 − 100.00 − 50.00 = 850.00.
                destDadosVal.BaseCalculo = decimal.Parse(origDadosVal.ValorServicos.ToString("########0.00"));
                if (origDadosVal.ValorDeducoesSpecified == true)
                {
                   destDadosVal.BaseCalculo = destDadosVal.BaseCalculo - decimal.Parse(origDadosVal.ValorDeducoes.ToString("########0.00"));
                }
                if (origDadosVal.DescontoIncondicionadoSpecified == true)
                {
                   destDadosVal.BaseCalculo = destDadosVal.BaseCalculo - decimal.Parse(origDadosVal.DescontoIncondicionado.ToString("########0.00"));
                }

                // Calcula Aliquota
                destDadosVal.Aliquota = origDadosVal.Aliquota / 100;
                destDadosVal.AliquotaSpecified = origDadosVal.AliquotaSpecified;


                // Calcula Valor ISS Retido
                if (origDadosServico.IssRetido == 1)  // verifica se iss foi retido, enviado pelo programa
                {
                    destDadosVal.ValorIssRetidoSpecified = true;
                    destDadosVal.ValorIssRetido = decimal.Parse(destDadosVal.ValorIss.ToString("########0.00")); // Pega Valor do ISSQN e joga para ISS Retido
                }
                else
                {
                    destDadosVal.ValorIssRetidoSpecified = false;
                    destDadosVal.ValorIssRetido = 0;    // Zera o valor
                }

                // Calcula Valor Liquido Nfe
                destDadosVal.ValorLiquidoNfseSpecified = true;
		        // Starts from the unrounded service value, subtracts the retained ISS, and rounds
		        // the result on the next lines. Each deduction below is subtracted only when its
		        // Specified flag is set.
		        destDadosVal.ValorLiquidoNfse = origDadosVal.ValorServicos;
                destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - destDadosVal.ValorIssRetido;
                destDadosVal.ValorLiquidoNfse = decimal.Parse(destDadosVal.ValorLiquidoNfse.ToString("########0.00"));

                if (origDadosVal.ValorPisSpecified == true)
                {
                    // Worked case: services 1000.00, ISS retained 50.00, PIS 6.50 and COFINS 30.00
                    // specified, everything else unspecified, gives 1000.00 − 50.00 − 6.50 − 30.00
                    // = 913.50.
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.ValorPis.ToString("########0.00"));
                }
                if (origDadosVal.ValorCofinsSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.ValorCofins.ToString("########0.00"));
                }
                if (origDadosVal.ValorInssSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.ValorInss.ToString("########0.00"));
                }
                if (origDadosVal.ValorIrSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.ValorIr.ToString("########0.00"));
                }
                if (origDadosVal.ValorCsllSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.ValorCsll.ToString("########0.00"));
                }
                if (origDadosVal.OutrasRetencoesSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.OutrasRetencoes.ToString("########0.00"));
                }
                if (origDadosVal.DescontoIncondicionadoSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.DescontoIncondicionado.ToString("########0.00"));
                }
                // The conditional discount lowers the net value but not BaseCalculo above, which
                // only takes the unconditional one.
                if (origDadosVal.DescontoCondicionadoSpecified == true)
                {
                    destDadosVal.ValorLiquidoNfse = destDadosVal.ValorLiquidoNfse - decimal.Parse(origDadosVal.DescontoCondicionado.ToString("########0.00"));
                }
                // The discounts are copied after they have been used in the sums above, each with
                // its own Specified flag.
                destDadosVal.DescontoCondicionado = decimal.Parse(origDadosVal.DescontoCondicionado.ToString("########0.00"));
                destDadosVal.DescontoCondicionadoSpecified = origDadosVal.DescontoCondicionadoSpecified;
                destDadosVal.DescontoIncondicionado = decimal.Parse(origDadosVal.DescontoIncondicionado.ToString("########0.00"));
                destDadosVal.DescontoIncondicionadoSpecified = origDadosVal.DescontoIncondicionadoSpecified;

                // Itens adicionais
                destDadosServico.ItemListaServico = origDadosServico.ItemListaServico;
                destDadosServico.CodigoCnaeSpecified = origDadosServico.CodigoCnaeSpecified;
                destDadosServico.CodigoCnae = origDadosServico.CodigoCnae;
                destDadosServico.CodigoTributacaoMunicipio = origDadosServico.CodigoTributacaoMunicipio;
                destDadosServico.Discriminacao = origDadosServico.Discriminacao;
                destDadosServico.CodigoMunicipio = origDadosServico.CodigoMunicipio;


                // Dados Prestador
                det.Prestador = new nfse_tinus.tcIdentificacaoPrestador();
                // The provider's CpfCnpj.Item goes into Cnpj without checking which choice it
                // holds.
                det.Prestador.Cnpj = origDet.Prestador.CpfCnpj.Item;
                det.Prestador.InscricaoMunicipal = origDet.Prestador.InscricaoMunicipal;

                // Dados Tomador
                if (origDet.Tomador != null)
                {
                    // The taker is optional, and each sub-block (identification, address, contact)
                    // is built only when the source has it.
                    det.Tomador = new nfse_tinus.tcDadosTomador();
                    nfse_tinus.tcDadosTomador d = det.Tomador;
                    nfsetipos.tcDadosTomador s = origDet.Tomador;

                    if (s.IdentificacaoTomador != null)
                    {
                        d.IdentificacaoTomador = new nfse_tinus.tcIdentificacaoTomador();
						
                        if (s.IdentificacaoTomador.CpfCnpj != null)
                        {
                            d.IdentificacaoTomador.CpfCnpj = new nfse_tinus.tcCpfCnpj();
                            // Maps the choice by name: Cnpj stays Cnpj and any other value becomes
                            // Cpf.
                            d.IdentificacaoTomador.CpfCnpj.ItemElementName = (s.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_tinus.ItemChoiceType.Cnpj : nfse_tinus.ItemChoiceType.Cpf);
                            d.IdentificacaoTomador.CpfCnpj.Item = s.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        d.IdentificacaoTomador.InscricaoMunicipal = s.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    d.RazaoSocial = s.RazaoSocial;

                    if (s.Endereco != null)
                    {
                        d.Endereco = new nfse_tinus.tcEndereco();
                        d.Endereco.Endereco = s.Endereco.Endereco;
                        d.Endereco.Numero = s.Endereco.Numero;
                        d.Endereco.Complemento = s.Endereco.Complemento;
                        d.Endereco.Bairro = s.Endereco.Bairro;
                        d.Endereco.CodigoMunicipioSpecified = s.Endereco.CodigoMunicipioSpecified;
                        d.Endereco.CodigoMunicipio = s.Endereco.CodigoMunicipio;
                        d.Endereco.Uf = s.Endereco.Uf;
                        // Only the digits of the CEP are kept, so "12345-678" is sent as 12345678,
                        // and a missing CEP is left out. A leading zero is lost.
                        string cep = System.Text.RegularExpressions.Regex.Replace(s.Endereco.Cep ?? "", "[^0-9]", "");
                        // CepSpecified is set only when digits remain. A digit string above
                        // int.MaxValue makes int.Parse throw OverflowException, which leaves this
                        // method.
                        d.Endereco.CepSpecified = cep != "";
                        if (d.Endereco.CepSpecified)
                        {
                            d.Endereco.Cep = int.Parse(cep);
                        }
                    }

                    if (s.Contato != null)
                    {
                        d.Contato = new nfse_tinus.tcContato();
                        d.Contato.Telefone = s.Contato.Telefone;
                        d.Contato.Email = s.Contato.Email;
                    }
                }
   
                // No intermediary is ever sent, whatever the source declaration holds.
                det.IntermediarioServico = null;
            }

            return dest;
        }

        #region Conversão de dados dos XML's

        /// <summary>
        /// Maps a nfse_tinus lot-query response to the generic type by the runtime type of
        /// orig.Item. A message list gives Situacao 3 with the messages copied, and a note list
        /// gives Situacao 4. orig.Item must be non-null, because GetType is called on it. If Item
        /// is neither type, Situacao and Item keep their defaults.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_tinus.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta ptConsultaRec = new nfsetipos.ConsultarLoteRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_tinus.ListaMensagemRetorno))
            {
                ptConsultaRec.Situacao = 3;
                ptConsultaRec.Item = new ListaMensagemRetorno();
                // The freshly created generic list is filled in place by
                // ConverteListaMensagemRetorno.
                ConverteListaMensagemRetorno((nfse_tinus.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)ptConsultaRec.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_tinus.ConsultarLoteRpsRespostaListaNfse))
            {
                ptConsultaRec.Situacao = 4;
                ptConsultaRec.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Only CompNfse[0] of the source is converted, so the result always carries
                // exactly one NFS-e, stamped versao "2.00".
                nfsetipos.tcCompNfse[] ComplemNota = new nfsetipos.tcCompNfse[1];
                ComplemNota[0] = new nfsetipos.tcCompNfse();
                ComplemNota[0].Nfse = new nfsetipos.tcNfse();
                ComplemNota[0].Nfse.versao = "2.00";
                ComplemNota[0].Nfse.InfNfse = new tcInfNfse();
                nfse_tinus.ConsultarLoteRpsRespostaListaNfse consultaCompNotaOrig = (nfse_tinus.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                nfse_tinus.tcInfNfse infNfseOrig = consultaCompNotaOrig.CompNfse[0].Nfse.InfNfse;
                tcInfNfse infNfseDest = ComplemNota[0].Nfse.InfNfse;
                ConverteNfse(infNfseOrig, infNfseDest);


                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)ptConsultaRec.Item).CompNfse = ComplemNota;
            }
            return ptConsultaRec;
        }
        /// <summary>
        /// Fills a generic tcInfNfse from a nfse_tinus one. Many optional values are marked not
        /// Specified, which keeps XmlSerializer from writing them. PrestadorServico, its Endereco,
        /// OrgaoGerador, IdentificacaoRps, Servico.Valores and TomadorServico with its CpfCnpj are
        /// dereferenced without checks, so they must be present.
        /// </summary>
        private void ConverteNfse(nfse_tinus.tcInfNfse nfseOrig, tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            nfseDest.ValoresNfse = new tcValoresNfse();
            nfseDest.ValoresNfse.BaseCalculoSpecified = false;
            nfseDest.ValoresNfse.AliquotaSpecified = false;
            nfseDest.ValoresNfse.ValorIssSpecified = false;
            // The net value is recomputed from the source values. It takes ValorServicos minus
            // PIS, COFINS, INSS, IR and CSLL, each only when Specified. Retained ISS and discounts
            // are not subtracted, so 1000.00 with PIS 6.50 and COFINS 30.00 gives 963.50.
            nfseDest.ValoresNfse.ValorLiquidoNfse =   nfseOrig.Servico.Valores.ValorServicos - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                                                                            - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                                                                            - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                                                                            - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                                                                            - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            nfseDest.ValorCreditoSpecified = false;
            nfseDest.EnderecoPrestadorServico = new tcEndereco();
            nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
            nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
            nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
            nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
            nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
            nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
            // The numeric CEP becomes text without padding, so 1234567 becomes "1234567".
            nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString() ;
            nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
            nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
            nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            nfseDest.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            infDest.Rps = new tcInfRps();
            infDest.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            infDest.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
            infDest.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
            infDest.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            infDest.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // Status is set to 1 and RpsSubstituido cleared whatever the source held.
            infDest.Rps.Status = 1;
            infDest.Rps.RpsSubstituido = null;
            infDest.Competencia = nfseOrig.Competencia;
            infDest.Servico = new tcDadosServico();
            infDest.Servico.Valores = new tcValoresDeclaracaoServico();
            nfse_tinus.tcDadosServico origSer = nfseOrig.Servico;
            tcDadosServico destSer = infDest.Servico;
            nfse_tinus.tcValores origVal = origSer.Valores;
            tcValoresDeclaracaoServico destVal = destSer.Valores;
            // Only ValorServicos is copied; every other amount below is marked not Specified and
            // so is left out when serialized.
            destVal.ValorServicos = origVal.ValorServicos;
            destVal.ValorDeducoesSpecified = false;
            destVal.ValorPisSpecified = false;
            destVal.ValorCofinsSpecified = false;
            destVal.ValorInssSpecified = false;
            destVal.ValorIrSpecified = false;
            destVal.ValorCsllSpecified = false;
            destVal.OutrasRetencoesSpecified = false;
            destVal.ValorIssSpecified = false;
            destVal.AliquotaSpecified = false;
            destVal.DescontoIncondicionadoSpecified = false;
            destVal.DescontoCondicionadoSpecified = false;
            destSer.IssRetido = origSer.Valores.IssRetido;
            destSer.ResponsavelRetencaoSpecified = false;
            destSer.ItemListaServico = origSer.ItemListaServico;
            destSer.CodigoCnaeSpecified = origSer.CodigoCnaeSpecified;
            destSer.CodigoCnae = origSer.CodigoCnae;
            destSer.CodigoTributacaoMunicipio = origSer.CodigoTributacaoMunicipio;
            destSer.Discriminacao = origSer.Discriminacao;
            destSer.CodigoMunicipio = origSer.CodigoMunicipio;
            // A fixed country code is written for every note.
            destSer.CodigoPais = "1058";
            // Reverse of the mapping in ConverteEnviarLoteRpsEnvio: 1 and 2 give 1, 3 gives 3, 4
            // gives 5, 5 gives 6, 6 gives 7. Other values leave ExigibilidadeISS at its default.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2: destSer.ExigibilidadeISS = 1; break;
                case 3: destSer.ExigibilidadeISS = 3; break;
                case 4: destSer.ExigibilidadeISS = 5; break;
                case 5: destSer.ExigibilidadeISS = 6; break;
                case 6: destSer.ExigibilidadeISS = 7; break;
            }
            destSer.MunicipioIncidenciaSpecified = false;
            destSer.NumeroProcesso = null;
            infDest.Prestador = new tcIdentificacaoPrestador();
            infDest.Prestador.CpfCnpj = new tcCpfCnpj();
            // The provider is always marked as Cnpj, since the source type holds only a Cnpj
            // field.
            infDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
            infDest.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
            infDest.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            infDest.Tomador = new tcDadosTomador();
            infDest.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
            infDest.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
            infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_tinus.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
            infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
            infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
            infDest.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
            // Address and contact are optional on the taker and copied only when present. The
            // taker itself is assumed present.
            if (nfseOrig.TomadorServico.Endereco != null)
            {
                infDest.Tomador.Endereco = new tcEndereco();
                infDest.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                infDest.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                infDest.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                infDest.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                infDest.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                infDest.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                infDest.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                infDest.Tomador.Endereco.CodigoPaisSpecified = false;
                infDest.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.TomadorServico.Contato != null)
            {
                infDest.Tomador.Contato = new tcContato();
                infDest.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                infDest.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
            }

            // Unlike the sending side, an intermediary on the source is carried over, with its
            // CPF/CNPJ choice mapped by name.
            if (nfseOrig.IntermediarioServico != null)
            {
                infDest.Intermediario = new tcDadosIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_tinus.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDest.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            infDest.ConstrucaoCivil = null;
            infDest.RegimeEspecialTributacaoSpecified = false;

            infDest.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            infDest.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// Copies code, message and correction for every source message into dest. An empty source
        /// array returns early and leaves dest.MensagemRetorno unset, while a null array throws on
        /// Length.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_tinus.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            int i;

            if (orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }

        }

        #endregion

        #endregion
    }
}
