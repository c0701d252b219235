// Stand-in for the host program's library nfsetipos (its envelopes around the ABRASF v2 NFS-e
// types), which can't be had here: only the members that plugin_valrofen reads.
using System;

namespace nfsetipos
{
    public class LinxEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public string Arquivo;
        public LinxComplementoLote ComplementoLote;
        public LinxComplementoRps[] ComplementoRps;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class LinxComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class LinxComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public string InscricaoMunicipal;
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public int OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
    }

    public class tcCpfCnpj
    {
        public string Item;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int CodigoMunicipio;
        public string ItemListaServico;
        public int IssRetido;
        public int ExigibilidadeISS;
        public int CodigoCnae;
        public string Discriminacao;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
        public decimal ValorDeducoes;
        public decimal Aliquota;
        public decimal ValorIss;
        public decimal ValorCofins;
        public decimal ValorCsll;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorPis;
        public decimal OutrasRetencoes;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcContato Contato;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcContato
    {
        public string Email;
        public string Telefone;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class LinxConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public string Arquivo;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    // The plug-in reads none of these envelopes' members.
    public class LinxConsultarNfseRpsEnvio { }

    public class LinxConsultarNfseEnvio { }

    public class LinxCancelarNfseEnvio { }
}
