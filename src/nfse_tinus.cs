using System;
using System.Xml.Serialization;

namespace nfse_tinus
{
    /// <summary>
    /// XmlRoot lets this class be a document root, named EnviarLoteRpsEnvio after the class and
    /// bound to this namespace.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcLoteRps
    {
        /// <summary>
        /// The provider is identified here by a plain Cnpj string, with no Cpf choice.
        /// </summary>
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is written even when 0. Nothing here ties it to the length of ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem gives a wrapper element ListaRps holding one Rps element per array entry.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
        /// <summary>
        /// The lowercase id is written as an XML attribute of LoteRps.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// Written as xs:dateTime. A value of unspecified kind carries no offset, e.g.
        /// 2020-07-28T00:00:00.
        /// </summary>
        public DateTime DataEmissao;
        /// <summary>
        /// These sbyte codes are written as plain integers such as 1, with no Specified flag, so 0
        /// appears when unset.
        /// </summary>
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// The XmlIgnore flag pattern: with RegimeEspecialTributacaoSpecified false, the element is
        /// left out whatever RegimeEspecialTributacao holds.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// Optional. A null reference leaves out the element rather than writing xsi:nil.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        /// <summary>
        /// Always written, so an unset Tipo appears as 0.
        /// </summary>
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// This CodigoMunicipio has no Specified flag, unlike CodigoCnae just above, so it is
        /// required in output.
        /// </summary>
        public int CodigoMunicipio;
    }

    /// <summary>
    /// Only ValorServicos and IssRetido are always written. Every other amount needs its Specified
    /// flag. Decimals are written with the invariant culture and keep their scale, so 850.00m gives
    /// 850.00.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcValores
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// The string is written as a Cnpj or Cpf element according to ItemElementName. On reading,
        /// the element found sets ItemElementName. An unset choice is the enum's first member,
        /// Cnpj.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// Used only to pick the element name, so the member names must match Cnpj and Cpf exactly.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// An int, so the element must hold digits only. A hyphenated value such as 89000-000 makes
        /// deserialization throw.
        /// </summary>
        public int Cep;
        [XmlIgnore]
        public bool CepSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// The runtime type of Item picks the element written: ListaNfse or ListaMensagemRetorno.
        /// On reading, the element name picks the type, so callers cast Item after testing it.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// With XmlElement on the array there is no extra wrapper. Each entry becomes a CompNfse
        /// element directly under ListaNfse.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// Same unwrapped layout: repeated MensagemRetorno elements directly inside
        /// ListaMensagemRetorno.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcInfNfse
    {
        /// <summary>
        /// This layout has no Specified flags for the dates here, so DataEmissao, DataEmissaoRps
        /// and Competencia are always written.
        /// </summary>
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}
